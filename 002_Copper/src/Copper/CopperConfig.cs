 /*
  * Holds a Copper peer's settings as public fields with defaults, such as the port range,
  * connection limit, timeouts and time-sync threshold.
  */
 using System.Net;

namespace Copper
{
public class CopperConfig
{
  public CopperConfig()
  {
  }

  public string Name = "CopperApp";
  public string Version = "1";
  public int PortMin = 9876;
  public int PortMax = 12345;
  public string LocalIp;
  public string HostName = string.Empty;
  public bool UseTimeSync = true;
  public int MaxConnections = 128;

  /// <summary>
  /// Parses LocalIp on every read, so it throws if LocalIp is unset or is not a valid address.
  /// </summary>
  public IPAddress LocalIpAddress { get { return IPAddress.Parse(LocalIp); } }

  public float ConnectionTimeoutInSec = 4.0f;
  public float InitialConnectionTimeoutInSec = 2.0f;
  public double NetworkHeartbeatIntervalMs = 1.0;
  public float TimeSyncThresholdResync = .4f;

  public bool Debug = true;
  public bool DoesManualNetworkHeartbeats;
}
}
