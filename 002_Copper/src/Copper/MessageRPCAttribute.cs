using System;

namespace Copper
{
/// <summary>
/// Marks a message method that answers: its first parameter is an RPCResult of ResultType, which
/// the method completes with Succeed or Fail, now or later.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class MessageRPCAttribute : MessageAttribute
{
  public MessageRPCAttribute(Type resultType)
  {
    ResultType = resultType;
  }

  public Type ResultType { get; private set; }
}
}
