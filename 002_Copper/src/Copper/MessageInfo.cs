namespace Copper
{
/// <summary>
/// What the receiving side knows about a message besides its fields: who sent it. Peer makes one
/// for each message it hands to its dispatcher.
/// </summary>
public class MessageInfo
{
  public MessageInfo(PeerId senderId)
  {
    SenderId = senderId;
  }

  public PeerId SenderId { get; private set; }

  public override string ToString()
  {
    return "MessageInfo(from " + SenderId + ")";
  }
}
}
