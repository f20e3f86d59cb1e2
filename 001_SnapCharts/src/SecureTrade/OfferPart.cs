using System.Collections.Generic;

namespace SecureTrade
{
    /// <summary>
    /// One player's side of a trade: the currency and items they give, and whether they accepted
    /// the trade as it stands.
    /// </summary>
    public class OfferPart
    {
        public int PlayerShortId;
        public string CurrencyKey;
        public int CurrencyVal;
        public List<InventoryItem> Items = new List<InventoryItem>();
        public bool Accepted;
    }
}
