namespace Copper
{
/// <summary>
/// A reliability mode and a channel number (0 to 31). Messages on the same mode and number keep
/// their order where the mode keeps order at all.
/// </summary>
public struct DeliveryChannel
{
  public readonly Reliability Reliability;
  public readonly int Channel;

  public DeliveryChannel(Reliability reliability, int channel = 0)
  {
    Reliability = reliability;
    Channel = channel;
  }

  public override string ToString()
  {
    return Reliability + "/" + Channel;
  }
}
}
