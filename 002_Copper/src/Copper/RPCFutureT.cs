using System;

namespace Copper
{
/// <summary>
/// The answer to a call, when it comes: OnResult runs once, inside GiveResult or GiveFault, with
/// Result set or IsFaulted and Fault set. After that the dispatcher pools the future, dropping its
/// handlers.
/// </summary>
public class RPCFuture<T> : RPCFuture
{
  public event Action<RPCFuture<T>> OnResult;

  public T Result { get; private set; }
  public bool IsFaulted { get; private set; }
  public string Fault { get; private set; }

  public void GiveResult(T value)
  {
    Result = value;
    IsFaulted = false;
    Fault = null;
    Deliver();
  }

  public void GiveFault(string fault)
  {
    Result = default(T);
    IsFaulted = true;
    Fault = fault;
    Deliver();
  }

  private void Deliver()
  {
    var handler = OnResult;
    if (handler != null) handler(this);
  }

  internal void Reset(string name, int msgId)
  {
    Name = name;
    MsgId = msgId;
    OnResult = null;
    Result = default(T);
    IsFaulted = false;
    Fault = null;
  }
}
}
