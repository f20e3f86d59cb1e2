namespace Copper
{
/// <summary>
/// An RPCResult whose reply carries a value of type T.
/// </summary>
public class RPCResult<T> : RPCResult
{
  public T m_value;

  public void Succeed(T value)
  {
    m_value = value;
    m_fault = null;
    m_dispatcher.CompleteRPCResult(new RPCIdPair(PeerId, ReplyId));
  }
}
}
