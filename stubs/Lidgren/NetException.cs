// Stand-in for Lidgren.Network.NetException: the error a malformed message or a misuse of the network
// classes raises (not Lidgren's code).
using System;

namespace Lidgren.Network
{
    public class NetException : Exception
    {
        public NetException(string message) : base(message)
        {
        }
    }
}
