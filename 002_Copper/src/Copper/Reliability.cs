namespace Copper
{
/// <summary>
/// The delivery guarantees of a DeliveryChannel; each maps onto the Lidgren delivery method of the
/// same name.
/// </summary>
public enum Reliability
{
  Unreliable,
  UnreliableSequenced,
  ReliableUnordered,
  ReliableSequenced,
  ReliableOrdered,
}
}
