using System;
using System.Reflection;

namespace Copper
{
/// <summary>
/// Helpers shared by the dispatchers: the sending key of a message method and the text logged
/// when a handler throws.
/// </summary>
public static class MessageDispatch
{
  /// <summary>
  /// The low 16 bits of the method name's string hash (h = 31 * h + c over its characters), the
  /// key that the generated dispatcher also gives a message method unless it was assigned another.
  /// For example "ServerSpectate" gives 17500.
  /// </summary>
  public static ushort GenerateSendingKeyStatic(MethodInfo meth)
  {
    int hash = 0;
    string name = meth.Name;
    for (int i = 0; i < name.Length; i++)
    {
      hash = unchecked(hash * 31 + name[i]);
    }
    return (ushort)(hash & 0xFFFF);
  }

  /// <summary>
  /// The exception the handler threw (the wrapped one), its message and its stack.
  /// </summary>
  public static string FormatException(TargetInvocationException e)
  {
    Exception inner = e.InnerException ?? e;
    return inner.GetType().Name + ": " + inner.Message + "\n" + inner.StackTrace;
  }
}
}
