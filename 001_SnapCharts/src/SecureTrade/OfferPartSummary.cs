/*
 * Snapshot of one side of an offer for comparison: the player id, the currency key and amount, and
 * the item ids as strings. Because the ids are sorted, IsEquivalentTo matches two snapshots whose
 * items are the same set in any order. The Accepted flag is not captured.
 */
using System;

namespace SecureTrade
{
    public class OfferPartSummary
    {
        public int PlayerShortId;
        public string CurrencyKey;
        public int CurrencyVal;
        public string[] Items;

        public OfferPartSummary(OfferPart offerPart)
        {
            PlayerShortId = offerPart.PlayerShortId;
            CurrencyKey = offerPart.CurrencyKey;
            CurrencyVal = offerPart.CurrencyVal;
            Items = new string[offerPart.Items.Count];
            for (int i = 0; i < Items.Length; i++)
            {
                Items[i] = offerPart.Items[i].id.ToString();
            }
            // Sorting makes the element-by-element comparison independent of order. Ids sort as
            // strings, so "10" comes before "9", which does not matter for equality.
            Array.Sort(Items);
        }

        public bool IsEquivalentTo(OfferPartSummary other)
        {
            if (other == null) return false;
            if (other.PlayerShortId != PlayerShortId) return false;
            if (other.CurrencyKey != CurrencyKey) return false;
            if (other.CurrencyVal != CurrencyVal) return false;
            // Two item lists of different lengths can never match, so this returns before indexing
            // the other array.
            if (Items.Length != other.Items.Length) return false;
            for (int i = 0; i < Items.Length; i++)
            {
                if (Items[i] != other.Items[i]) return false;
            }
            return true;
        }
    }
}
