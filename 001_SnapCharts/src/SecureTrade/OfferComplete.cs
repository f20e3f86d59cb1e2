using UnityEngine;

namespace SecureTrade
{
    /// <summary>
    /// Represents complete offer between two players, not like <see cref="Offer"/> that represents only
    /// one side of the offer excluding currency fee
    /// </summary>
    public class OfferComplete 
    {
        public OfferPart Initiator = new OfferPart();
        public OfferPart Target = new OfferPart();
        public FeeMode Fee;
        public FeeCurrencyMode FeeCurrency;
        public int FeeCurrencyVal;

        /// <summary>
        /// Null when config is not loaded; the extra-currency mode uses its own key, every other
        /// mode uses the normal fee key.
        /// </summary>
        public string FeeCurrencyKey
        {
            get 
            {
                if (SBConfig.Instance == null || SBConfig.Instance.tradeConfig == null)
                {
                    return null;
                }

                switch(FeeCurrency)
                {
                    case FeeCurrencyMode.EXTRA:
                        return SBConfig.Instance.tradeConfig.feeExtraCurrencyKey;
                    default:
                        return SBConfig.Instance.tradeConfig.feeCurrencyKey;
                }
            }
        }

        /// <returns> a tuple where item 1 is the currency amount that should be withdrawn from initiator and item 2 is the amount for the target</returns>
        public Tup<int, int> GetFeeInitiatorAndTarget()
        {
            switch(Fee)
            {
                case FeeMode.INITIATOR: return new Tup<int, int>(FeeCurrencyVal, 0);
                case FeeMode.TARGET: return new Tup<int, int>(0, FeeCurrencyVal);
                // A split fee gives the odd unit to the initiator: a fee of 5 becomes 3 for the
                // initiator and 2 for the target.
                default: return new Tup<int, int>(Mathf.CeilToInt(FeeCurrencyVal/2f), Mathf.FloorToInt(FeeCurrencyVal/2f));
            }
        }

        /// <summary>
        /// With returnOtherPart set, returns the part of the other player in the trade instead of
        /// the matching one; null when the id is in neither part.
        /// </summary>
        public OfferPart GetByShortId(int playerShortId, bool returnOtherPart)
        {
            if (Initiator != null && Initiator.PlayerShortId == playerShortId && !returnOtherPart) return Initiator;
            if (Target != null && Target.PlayerShortId == playerShortId && !returnOtherPart) return Target;
            if (Initiator != null && Initiator.PlayerShortId == playerShortId && returnOtherPart) return Target;
            if (Target != null && Target.PlayerShortId == playerShortId && returnOtherPart) return Initiator;
            return null;
        }
    }
}
