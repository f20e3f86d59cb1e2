using System.IO;

/// <summary>
/// Writes small numbers compactly to a stream: WriteVLI as a variable-length integer (zigzag, so
/// -1 takes one byte), WriteScaled as value * scale rounded to a whole number. EncodingReader reads
/// them back.
/// </summary>
public class EncodingWriter : BinaryWriter
{
    public EncodingWriter(Stream stream) : base(stream)
    {
    }

    public void WriteVLI(int value)
    {
        Write7BitEncodedInt((value << 1) ^ (value >> 31));
    }

    public void WriteScaled(float value, float scale)
    {
        WriteVLI((int)System.Math.Round(value * scale));
    }
}
