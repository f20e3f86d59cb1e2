using System;

/// <summary>
/// A currency purchase that did not go through; the message is what the client is told (for
/// example Magic.PAYMENT_ERROR_CANCEL when the player closed the store).
/// </summary>
public class PaymentException : Exception
{
	public PaymentException( string message )
		: base( message )
	{
	}
}
