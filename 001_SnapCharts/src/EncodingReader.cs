using System.IO;

/// <summary>
/// Reads what EncodingWriter wrote; past the end of the stream it throws EndOfStreamException.
/// </summary>
public class EncodingReader : BinaryReader
{
    public EncodingReader(Stream stream) : base(stream)
    {
    }

    public int ReadVLI()
    {
        uint zigzag = (uint)Read7BitEncodedInt();
        return (int)(zigzag >> 1) ^ -(int)(zigzag & 1);
    }

    /// <summary>A value written with WriteScaled(value, scale), to within 1 / scale.</summary>
    public float ReadScaled(int scale)
    {
        return ReadVLI() / (float)scale;
    }
}
