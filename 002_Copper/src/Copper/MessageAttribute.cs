using System;

namespace Copper
{
/// <summary>
/// Marks a method that receives network messages. The dispatchers find such methods by this
/// attribute; the method's parameters are the message's fields, with an optional MessageInfo last.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class MessageAttribute : Attribute
{
  public MessageAttribute() : this(MessageSemantic.Reliable)
  {
  }

  public MessageAttribute(MessageSemantic semantic)
  {
    Semantic = semantic;
  }

  public MessageSemantic Semantic { get; private set; }
}
}
