/*
 * Selects which currency pays a trade fee and which party pays it.
 */
namespace SecureTrade
{
	public enum FeeCurrencyMode
	{
		MAIN,
		EXTRA
	}

	public enum FeeMode
	{
		SPLIT,
		INITIATOR,
		TARGET
	}
}
