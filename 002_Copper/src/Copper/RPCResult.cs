namespace Copper
{
/// <summary>
/// The answer to a call that this peer received. The handler completes it once, with Succeed
/// (RPCResult&lt;T&gt;) or Fail; the dispatcher then sends the reply to the caller and pools the
/// result. One left open is failed with "Timeout" after TimeoutAfter (NetTime seconds).
/// </summary>
public abstract class RPCResult
{
  public ushort ReplyId;
  public PeerId PeerId;
  public string Name;
  /// <summary>Null while nothing failed; the reply carries the value only then.</summary>
  public string m_fault;
  public float TimeoutAfter;

  protected CopperDispatcher m_dispatcher;

  public void Fail(string reason)
  {
    m_fault = reason;
    m_dispatcher.CompleteRPCResult(new RPCIdPair(PeerId, ReplyId));
  }

  internal void Init(ushort replyId, CopperDispatcher dispatcher, PeerId peerId, string name)
  {
    ReplyId = replyId;
    m_dispatcher = dispatcher;
    PeerId = peerId;
    Name = name;
    m_fault = null;
    TimeoutAfter = 0f;
  }
}
}
