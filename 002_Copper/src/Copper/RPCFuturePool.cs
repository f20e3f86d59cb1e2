using System.Collections.Generic;

namespace Copper
{
/// <summary>
/// Reuses RPCFutures of one value type; Get hands one out with no handlers and no result.
/// </summary>
public static class RPCFuturePool<T>
{
  private static readonly Stack<RPCFuture<T>> s_free = new Stack<RPCFuture<T>>();

  public static RPCFuture<T> Get(string name, int msgId)
  {
    var future = s_free.Count > 0 ? s_free.Pop() : new RPCFuture<T>();
    future.Reset(name, msgId);
    return future;
  }

  /// <summary>
  /// Drops the handlers and the result; the name stays readable until the future is handed out
  /// again (the dispatcher reports a reply under it after putting the future back).
  /// </summary>
  public static void Put(RPCFuture<T> future)
  {
    future.Reset(future.Name, future.MsgId);
    s_free.Push(future);
  }
}
}
