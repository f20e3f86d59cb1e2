/*
 * Holds the shared delivery channel settings, each pairing a reliability mode with a channel
 * number. The reliable sequenced channels use numbers 0 to 3, while all three unreliable ones use
 * 0.
 */
using Copper;


static public class ChannelIndex
{
    public static DeliveryChannel BaseReliable = new DeliveryChannel( Reliability.ReliableSequenced, 0 );
    public static DeliveryChannel UnitUpdates = new DeliveryChannel( Reliability.UnreliableSequenced, 0 );
    public static DeliveryChannel UnitCreation = new DeliveryChannel( Reliability.ReliableSequenced, 1 );
    public static DeliveryChannel GunFire = new DeliveryChannel( Reliability.UnreliableSequenced, 0 );
    public static DeliveryChannel Chat = new DeliveryChannel( Reliability.ReliableSequenced, 2 );
    public static DeliveryChannel Debug = new DeliveryChannel( Reliability.ReliableSequenced, 3 );
    public static DeliveryChannel Unreliable = new DeliveryChannel( Reliability.Unreliable, 0 );
}
