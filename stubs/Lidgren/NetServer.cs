// Stand-in for Lidgren.Network.NetServer: a NetPeer that accepts incoming connections (not Lidgren's
// code).
namespace Lidgren.Network
{
    public class NetServer : NetPeer
    {
        public NetServer(NetPeerConfiguration config) : base(config)
        {
            config.AcceptIncomingConnections = true;
        }
    }
}
