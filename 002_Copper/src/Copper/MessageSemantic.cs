namespace Copper
{
/// <summary>
/// How a [Message] method's messages are meant to travel. The senders pick the DeliveryChannel,
/// so this only marks the method; the last four names are the ones the handler files use for a
/// reliable message.
/// </summary>
public enum MessageSemantic
{
  Reliable = 0,
  Unreliable = 1,

  Normal = Reliable,
  Server = Reliable,
  ToClient = Reliable,
  FromServerReliable = Reliable,
}
}
