using System.Collections.Generic;

namespace Copper
{
/// <summary>
/// A game server that clients can connect to, as the backend lists it. endpoints are
/// "address:port" texts; Peer.StartClient connects to the first.
/// </summary>
public class RegisteredHost
{
  public string hostName;
  public string version;
  public int numPlayers;
  public int maxPlayers;
  public List<string> tags = new List<string>();
  public List<string> endpoints = new List<string>();
  public PeerId Id;

  public override string ToString()
  {
    return string.Format("RegisteredHost({0} v{1} id {2}, {3}/{4} players, tags [{5}], at [{6}])",
      hostName, version, Id, numPlayers, maxPlayers,
      tags == null ? string.Empty : string.Join(",", tags),
      endpoints == null ? string.Empty : string.Join(",", endpoints));
  }
}
}
