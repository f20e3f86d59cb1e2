// Stand-in for Lidgren.Network.NetUtility (not Lidgren's code): host names resolve to loopback
// addresses only, as this replacement talks to this machine alone.
using System;
using System.Net;

namespace Lidgren.Network
{
    public static class NetUtility
    {
        /// <summary>"localhost" or a loopback address literal; null for any other host.</summary>
        public static IPAddress Resolve(string host)
        {
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                return IPAddress.Loopback;
            IPAddress address;
            if (IPAddress.TryParse(host, out address) && IPAddress.IsLoopback(address))
                return address;
            return null;
        }
    }
}
