/*
 * Registers MessageAttribute methods under a ushort key generated from each method, and packs
 * calls into pooled buffers as the key followed by each argument. On receipt it reads the
 * arguments back by parameter type and invokes the method through reflection. Enums use a width
 * picked from their largest declared value, primitives are chosen by TypeCode, and other types go
 * through an INetSerializer table preset for byte[], PeerId and NetBuffer. A trailing MessageInfo
 * parameter is never sent; it is filled from the receive.
 */
using Lidgren.Network;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Copper
{
public class GenericDispatcher
{
  // cf. http://stackoverflow.com/questions/1223681/how-to-store-non-homogenous-typed-objects-in-a-collection

  private class CallableInfo
  {
    public MethodInfo Method;
    public object This;
    public ParameterInfo[] ParameterInfos;
  }

  private HashSet<string> m_names;
  private Dictionary<ushort, CallableInfo> m_methods;
  private Dictionary<Type, int> m_enumMaxValueCache;
  private Dictionary<Type, INetSerializer> m_serializers;
  private Dictionary<string, ushort> m_namesToKeys;

  public GenericDispatcher()
  {
    m_namesToKeys = new Dictionary<string, ushort>();
    m_names = new HashSet<string>();
    m_methods = new Dictionary<ushort, CallableInfo>();
    m_enumMaxValueCache = new Dictionary<Type, int>();

    m_serializers = new Dictionary<Type, INetSerializer>();
    m_serializers[typeof(byte[])] = new ObjectSerializer<byte[]>(new ByteArrayCopperSerializer());
    m_serializers[typeof(PeerId)] = new ObjectSerializer<PeerId>(new PeerIdCopperSerializer());
    m_serializers[typeof(NetBuffer)] = new ObjectSerializer<NetBuffer>(new NetBufferCopperSerializer());
  }

  /// <summary>
  /// msgId arrives separately, so buf must already be past the key that Pack writes first. Returns
  /// null for an unknown id without touching buf; otherwise it invokes the method, returns buf to
  /// the pool and returns the method name.
  /// </summary>
  public string Dispatch(ushort msgId, NetBuffer buf, MessageInfo info)
  {
    // late type 
    CallableInfo ci;
    if(!m_methods.TryGetValue(msgId, out ci)) return null;

    // stuff args
    ParameterInfo[] paraminfos = ci.ParameterInfos;
    object[] args = new object[paraminfos.Length];
    for (int i = 0; i < paraminfos.Length; ++i)
    {
      Type paramType = paraminfos[i].ParameterType;
      if (paramType.IsEnum)
      {
        int typ = this.GetMaxEnumValue(paramType);
        // Small enums travel as one byte, and a byte above the maximum is taken as a wrapped
        // negative; e.g. with max 10, -1 was written as byte 255 and reads back as 255 - 256 = -1.
        if (typ < 255) { int b = buf.ReadByte(); args[i] = b > typ ? b - 256 : b; }
        else if (typ < 32767) args[i] = (int)buf.ReadInt16();
        else args[i] = (int)buf.ReadInt32();
      }
      else
      {
        // Only the last parameter is offered info, so a MessageInfo parameter is filled from the
        // receive only in that position.
        object arg = ReadArbitraryType(buf, paramType, (i == paraminfos.Length - 1)?info:null);
        args[i] = arg;
      }
    }

    // call and return name for logging
    try
    {
      // Reflection wraps a handler's exceptions in TargetInvocationException; these are logged and
      // not rethrown, so the buffer is still returned and the name still reported.
      ci.Method.Invoke(ci.This, args);
    }
    catch (TargetInvocationException tiEx)
    {
      Peer.StaticLogger.Error("Caught exception calling method " + ci.Method.Name + ": " + MessageDispatch.FormatException(tiEx) + "\n|\n");
    }

    CopperDispatcher.PutBuffer(buf);
    return ci.Method.Name;
  }

  /// <summary>
  /// Rejects a second method with the same name, overloads included, and a method whose generated
  /// key collides with another's. Both checks run before any map changes, so a failed add leaves
  /// the dispatcher as it was.
  /// </summary>
  public void AddMethod(object obj, MethodInfo meth)
  {
    if (m_names.Contains(meth.Name))
    {
      throw new ArgumentException("Method named " + meth.Name + " already in dispatcher.");
    }
    var key = MessageDispatch.GenerateSendingKeyStatic(meth);
    if(m_methods.ContainsKey(key))
    {
      throw new ArgumentException("Method " + meth.Name + " key " + key + " collides with " + m_methods[key].Method.Name);
    }
    var ci = new CallableInfo()
    {
      Method = meth,
      This = obj,
      ParameterInfos = meth.GetParameters()
    };
    m_names.Add(meth.Name);
    m_namesToKeys[meth.Name] = key;
    m_methods[key] = ci;
  }

  public void AddObject<T>(T obj)
  {
    // Scans the static type T, not obj's runtime type, so message methods declared only on a
    // subclass are missed when T is a base type.
    List<MethodInfo> methods = GetInstanceMessageMethods(typeof(T));
    foreach (MethodInfo meth in methods)
    {
      AddMethod(obj, meth);
    }
  }

  private int GetMaxEnumValue(Type t)
  {
    int max;
    if (!m_enumMaxValueCache.TryGetValue(t, out max))
    {
      // Scans every declared value once per type and caches the result; e.g. values {-5, 2, 300}
      // give 300, which later selects Int16 encoding.
      var array = Enum.GetValues(t);
      max = int.MinValue;
      for (int i = 0; i < array.Length; i++)
      {
        int val = (int)array.GetValue(i);
        max = Math.Max(val, max);
      }
      m_enumMaxValueCache[t] = max;
    }
    return max;
  }

  public PackedMessage Pack(string methodName, params object[] args)
  {
    if (!m_names.Contains(methodName))
    {
      throw new ArgumentException("Don't know about method " + methodName);
    }
    var key = this.GetSendingKey(methodName);
    var ci = m_methods[key];

    var paramInfos = ci.ParameterInfos;
    // Callers pass one argument fewer when a trailing MessageInfo parameter exists; e.g. Foo(int,
    // MessageInfo) takes one argument.
    var hasMessageInfoParam = paramInfos.Length > 0 && paramInfos[paramInfos.Length - 1].ParameterType == typeof(MessageInfo);
    var wireParamCount = hasMessageInfoParam ? paramInfos.Length - 1 : paramInfos.Length;

    if (args.Length != wireParamCount) {
      throw new ArgumentException("Trying to call method " + methodName + " with arity " + wireParamCount + " with this many parameters: " + args.Length);
    }

    NetBuffer dataMessage = CopperDispatcher.GetBuffer(512);
    // Write the key
    dataMessage.Write(key);
    for (int i = 0; i < wireParamCount; i++)
    {
      Type paramType = paramInfos[i].ParameterType;
      if (paramType.IsEnum)
      {
        // we use k=255 as a magic number below for incremental messages
        int typ = this.GetMaxEnumValue(paramType);
        // These widths must match Dispatch: under 255 a byte, under 32767 an Int16, otherwise an
        // Int32; e.g. a max of 300 writes an Int16.
        if (typ < 255) dataMessage.Write((byte)((int)args[i]));
        else if (typ < 32767) dataMessage.Write((Int16)((int)args[i]));
        else dataMessage.Write((Int32)((int)args[i]));
      }
      else
      {
        WriteArbitraryType(dataMessage, paramType, args[i]);
      }
    }
    var msg = new PackedMessage()
    {
      MsgId = key,
      Name = methodName,
      Buffer = dataMessage,
    };
    return msg;
  }

  /// <summary>
  /// Primitives are chosen by TypeCode. Any other type, such as Int64 or a class, is looked up by
  /// exact type in m_serializers and throws if absent, so a subclass of a registered type is not
  /// found.
  /// </summary>
  public void WriteArbitraryType(NetBuffer buffer, Type typ, object obj)
  {
    switch (Type.GetTypeCode(typ)) {
    case TypeCode.Boolean:
      {
        buffer.Write((bool)obj);
      }
    break;
    case TypeCode.Byte:
      {
        buffer.Write((byte)obj);
      }
    break;
    case TypeCode.Int16:
      {
        buffer.Write((Int16)obj);
      }
    break;
    case TypeCode.Int32:
      {
        buffer.Write((Int32)obj);
      }
    break;
    case TypeCode.Single:
      {
        buffer.Write((float)obj);
      }
    break;
    case TypeCode.Double:
      {
        buffer.Write((double)obj);
      }
    break;
    case TypeCode.String:
      {
        buffer.Write((string)obj);
      }
    break;

    default:
      {
        if(m_serializers.ContainsKey(typ))
        {
          m_serializers[typ].Write(buffer, obj);
        }
        else
        {
          throw new ArgumentException("Don't know how to serialize " + typ);
        }
      }
    break;
    }
  }

  /// <summary>
  /// Must read in the same order and widths as WriteArbitraryType. The MessageInfo case applies
  /// only when info is given; otherwise a MessageInfo parameter falls through to the serializer
  /// table.
  /// </summary>
  public object ReadArbitraryType(NetBuffer buffer, Type typ, MessageInfo info = null)
  {
    switch (Type.GetTypeCode(typ)) {
    case TypeCode.Boolean:
      {
        return buffer.ReadBoolean();
      }
    case TypeCode.Byte:
      {
        return buffer.ReadByte();
      }
    case TypeCode.Int16:
      {
        return buffer.ReadInt16();
      }
    case TypeCode.Int32:
      {
        return buffer.ReadInt32();
      }
    case TypeCode.Single:
      {
        return buffer.ReadSingle();
      }
    case TypeCode.Double:
      {
        return buffer.ReadDouble();
      }
    case TypeCode.String:
      {
        return buffer.ReadString();
      }
    default:
      {
        if (info != null && typ == typeof(MessageInfo))
        {
          return info;
        }
        if (m_serializers.ContainsKey(typ))
        {
          return m_serializers[typ].Read(buffer);
        }
        else
        {
          throw new ArgumentException("Don't know how to deserialize " + typ);
        }
      }
    }
  }

  /// <summary>
  /// Each type can be registered once, including the three preset in the constructor; a second
  /// registration throws rather than replacing the first.
  /// </summary>
  public void AddSerializer(INetSerializer serializer, Type typ)
  {
    if (m_serializers.ContainsKey(typ))
    {
      throw new ArgumentException("Already have a serializer for type " + typ);
    }

    m_serializers[typ] = serializer;
  }

  /// <summary>
  /// Finds static methods of t, public or non-public, that carry MessageAttribute;
  /// GetInstanceMessageMethods does the same for instance methods and feeds AddObject.
  /// </summary>
  public static List<MethodInfo> GetStaticMessageMethods(Type t)
  {
    List<MethodInfo> msgMeths = new List<MethodInfo>();
    MethodInfo[] meths = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
    foreach (MethodInfo meth in meths)
    {
      object[] attrs = meth.GetCustomAttributes(false);
      foreach (object attr in attrs)
      {
        if(attr is MessageAttribute)
        {
          msgMeths.Add(meth);
        }
      }
    }
    return msgMeths;
  }

  public static List<MethodInfo> GetInstanceMessageMethods(Type t)
  {
    List<MethodInfo> msgMeths = new List<MethodInfo>();
    MethodInfo[] meths = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    foreach (MethodInfo meth in meths)
    {
      object[] attrs = meth.GetCustomAttributes(false);
      foreach (object attr in attrs)
      {
        if(attr is MessageAttribute)
        {
          msgMeths.Add(meth);
        }
      }
    }
    return msgMeths;
  }

  /// <summary>
  /// Checks args against parameter types. Null is accepted only for reference types, and a trailing
  /// MessageInfo parameter is skipped as optional.
  /// </summary>
  private void ValidateArguments(CallableInfo ci, object[] args)
  {
    for(int i = 0; i < ci.ParameterInfos.Length; ++i)
    {
      // the last argument is optional if it looks like a MessageInfo
      if(i == ci.ParameterInfos.Length - 1 && ci.ParameterInfos[i].ParameterType == typeof(MessageInfo))
      {
        continue;
      }

      if (args[i] == null)
      {
        if(ci.ParameterInfos[i].ParameterType.IsValueType)
        {
          throw new ArgumentException(String.Format("Null value passed for argument {0} to {1}, but argument type is valuetype {2}", i,
              ci.Method.Name, ci.ParameterInfos[i].ParameterType.Name));
        }
      }
      else if(!ci.ParameterInfos[i].ParameterType.IsAssignableFrom(args[i].GetType()))
      {
        throw new ArgumentException(String.Format("Argument {0} to {1} not of right type; should be {2} but is {3}",
          i, ci.Method.Name, ci.ParameterInfos[i].ParameterType.Name, args[i].GetType().Name));
      }
    }
  }

  public ushort GetSendingKey(string methodName)
  {
    if(!m_namesToKeys.ContainsKey(methodName))
    {
      throw new ArgumentException("No registered method named " + methodName);
    }
    return m_namesToKeys[methodName];
  }
}
}
