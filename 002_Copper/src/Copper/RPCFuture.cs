namespace Copper
{
/// <summary>
/// A call this peer made and is waiting on; RPCFuture&lt;T&gt; carries its answer. Name is the
/// reply's name and MsgId the called message's id.
/// </summary>
public abstract class RPCFuture
{
  public string Name;
  public int MsgId;
}
}
