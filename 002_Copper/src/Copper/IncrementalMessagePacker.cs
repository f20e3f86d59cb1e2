using System;
using Lidgren.Network;

namespace Copper
{
public abstract class IncrementalMessagePacker<T>
{
  protected NetBuffer inProgressBuffer;
  protected int numWritten;

  protected readonly ushort sendingKey;
  protected readonly string msgName;

  protected abstract void WriteImpl(ref T obj);

  public IncrementalMessagePacker(ushort sendingKey, string msgName)
  {
    this.sendingKey = sendingKey;
    this.msgName = msgName;
  }

  public virtual void Start(int expectedBytes)
  {
    numWritten = 0;
    // Capacity is 1.5 times the estimate, so 400 expected bytes gives 600.
    inProgressBuffer = CopperDispatcher.Pool.Get((int)(expectedBytes * 1.5));

    // Format is:
    // <key (ushort)><count (byte)>[items...]
    inProgressBuffer.Write(sendingKey);
    // The placeholder sits at byte offset 2, right after the ushort key; Finish overwrites it.
    inProgressBuffer.Write((byte)255); // reserved for the count
  }

  // returns size written
  public virtual int PackNext(T obj)
  {
    // Once more than 126 items are written, further items are refused with -1.
    if (numWritten > 126) return -1;
    int start = inProgressBuffer.LengthBytes;
    this.WriteImpl(ref obj);
    numWritten++;

    // numWritten has a max size of 126
    if (numWritten >= 126) {
      return 1000000; // this just ensures that this fits in a message
    }

    int newLength = inProgressBuffer.LengthBytes;
    return newLength - start;
  }

  public virtual PackedMessage Finish()
  {
    // With nothing packed, the returned message has a null Buffer and the pooled buffer stays in
    // inProgressBuffer.
    if (numWritten == 0)
    {
      // Dead message
      PackedMessage msg1 = new PackedMessage();
      msg1.Buffer = null;
      return msg1;
    }

    NetBuffer userBuffer = inProgressBuffer;
    inProgressBuffer = null;

    // fix up the count
    userBuffer.WriteAt((int)(sizeof(ushort) * 8), (byte)(numWritten + 1));

    PackedMessage msg = new PackedMessage();
    msg.MsgId = this.sendingKey;
    msg.Name = this.msgName;
    msg.Buffer = userBuffer;
    return msg;
  }

}
}
