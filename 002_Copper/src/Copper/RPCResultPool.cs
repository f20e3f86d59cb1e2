using System.Collections.Generic;

namespace Copper
{
/// <summary>
/// Reuses RPCResults of one value type. A result that was Put must not be completed again.
/// </summary>
public static class RPCResultPool<T>
{
  private static readonly Stack<RPCResult<T>> s_free = new Stack<RPCResult<T>>();

  public static RPCResult<T> Get(ushort rpcId, CopperDispatcher dispatcher, PeerId sender, string name)
  {
    var result = s_free.Count > 0 ? s_free.Pop() : new RPCResult<T>();
    result.Init(rpcId, dispatcher, sender, name);
    return result;
  }

  public static void Put(RPCResult<T> result)
  {
    result.m_value = default(T);
    s_free.Push(result);
  }
}
}
