using System;
using System.Security.Cryptography;
using System.Threading;

/// <summary>
/// Makes new GeneralIDs: the type in the first byte, then the time in milliseconds (6 bytes), a
/// per-generator counter (2 bytes) and 7 random bytes, so ids made at once differ and ids of
/// different types never meet.
/// </summary>
public class GeneralIDGenerator
{
    int counter;

    public GeneralID MakeID(GeneralIDType type)
    {
        var bytes = new byte[16];
        bytes[0] = (byte)type;
        long millis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        for (int i = 0; i < 6; i++)
        {
            bytes[1 + i] = (byte)(millis >> (40 - 8 * i));
        }
        int count = Interlocked.Increment(ref counter);
        bytes[7] = (byte)(count >> 8);
        bytes[8] = (byte)count;
        var random = new byte[7];
        RandomNumberGenerator.Fill(random);
        Buffer.BlockCopy(random, 0, bytes, 9, 7);
        return GeneralID.FromBytes(bytes);
    }
}
