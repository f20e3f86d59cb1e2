// Stand-in for Lidgren.Network.NetDeliveryMethod: how a message is delivered (not Lidgren's code).
// The sequenced and ordered methods keep order per sequence channel.
namespace Lidgren.Network
{
    public enum NetDeliveryMethod : byte
    {
        Unreliable = 1,
        UnreliableSequenced = 2,
        ReliableUnordered = 34,
        ReliableSequenced = 35,
        ReliableOrdered = 67,
    }
}
