using System;

namespace Copper
{
/// <summary>
/// What a peer does: a client, a server, or both. The second group are other names its users
/// gave the same roles; they have the same values.
/// </summary>
[Flags]
public enum PeerRole
{
  None = 0,
  Client = 1,
  Server = 2,
  ClientServer = Client | Server,
  RunningPlatform = 4,

  PureClient = Client,
  PureServer = Server,
  ClientMe = Client,
  RunningClient = Client,
  RunningServer = Server,
}
}
