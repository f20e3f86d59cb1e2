// Stand-in for Lidgren.Network.NetPeerConfiguration: the settings a NetPeer starts with (not Lidgren's
// code). Times are in seconds, as in Lidgren; the peer hands them to LiteNetLib in milliseconds.
using System.Net;

namespace Lidgren.Network
{
    public class NetPeerConfiguration
    {
        public NetPeerConfiguration(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
        }

        /// <summary>Peers connect only to peers with the same identifier.</summary>
        public string AppIdentifier { get; private set; }

        /// <summary>The local port; 0 takes a free one.</summary>
        public int Port { get; set; }

        /// <summary>The address the socket binds to; only loopback is served here.</summary>
        public IPAddress LocalAddress { get; set; } = IPAddress.Loopback;

        public bool AcceptIncomingConnections { get; set; }

        public int MaximumConnections { get; set; } = 32;

        /// <summary>Seconds without a word from the remote end before its connection drops.</summary>
        public float ConnectionTimeout { get; set; } = 25f;

        /// <summary>Seconds between pings (they measure the roundtrip time).</summary>
        public float PingInterval { get; set; } = 4f;

        /// <summary>Seconds between connect attempts, and how many are made before the connect fails.</summary>
        public float ResendHandshakeInterval { get; set; } = 3f;
        public int MaximumHandshakeAttempts { get; set; } = 5;
    }
}
