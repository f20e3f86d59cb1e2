/// <summary>
/// Where a player pays from, as the payment backend knows it: the country and the currency of the
/// player's store account.
/// </summary>
public class PaymentUserInfo
{
	public string CountryCode;
	public string CurrencyCode;
}
