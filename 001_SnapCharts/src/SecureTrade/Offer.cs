namespace SecureTrade
{
    /// <summary>
    /// What a client sends when it changes its side of a trade: its offer part together with the
    /// fee settings of the <see cref="OfferComplete"/> it is based on.
    /// </summary>
    public class Offer : OfferPart
    {
        public FeeMode Fee;
        public FeeCurrencyMode FeeCurrency;
    }
}
