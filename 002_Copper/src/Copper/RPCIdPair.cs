using System;

namespace Copper
{
/// <summary>
/// Names an incoming call: the peer that made it and the id it gave the call. Two peers may use
/// the same id at once, so the pair is the key.
/// </summary>
public struct RPCIdPair : IEquatable<RPCIdPair>
{
  public readonly PeerId PeerId;
  public readonly ushort RpcId;

  public RPCIdPair(PeerId peerId, ushort rpcId)
  {
    PeerId = peerId;
    RpcId = rpcId;
  }

  public bool Equals(RPCIdPair other)
  {
    return PeerId == other.PeerId && RpcId == other.RpcId;
  }

  public override bool Equals(object obj)
  {
    return obj is RPCIdPair && Equals((RPCIdPair)obj);
  }

  public override int GetHashCode()
  {
    return PeerId.GetHashCode() * 31 + RpcId;
  }

  public override string ToString()
  {
    return "rpc " + RpcId + " of " + PeerId;
  }
}
}
