// Stand-in for Lidgren.Network.NetIncomingMessageType: the kinds of message ReadMessage hands out
// (not Lidgren's code).
namespace Lidgren.Network
{
    public enum NetIncomingMessageType
    {
        /// <summary>A connection's status changed: a byte (NetConnectionStatus), then the reason string.</summary>
        StatusChanged = 1,
        /// <summary>Data that a connected peer sent.</summary>
        Data = 8,
        /// <summary>A socket problem, as a string.</summary>
        WarningMessage = 512,
    }
}
