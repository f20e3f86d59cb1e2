using System;

/// <summary>
/// The 128-bit id of an account, a character, an item or a process. Its text form is 22 base64
/// characters (no padding); the first byte tells its GeneralIDType (see GeneralIDGenerator). The
/// all-zero id is None, which is not valid.
/// </summary>
public struct GeneralID : IEquatable<GeneralID>
{
    public static readonly GeneralID None = new GeneralID();

    public readonly ulong high;
    public readonly ulong low;

    public GeneralID(ulong high, ulong low)
    {
        this.high = high;
        this.low = low;
    }

    public bool IsValid { get { return high != 0 || low != 0; } }

    /// <summary>
    /// Null or empty text gives None; text that is not 16 bytes of base64 throws FormatException.
    /// </summary>
    public static GeneralID FromBase64(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return None;
        }
        string padded = text.Length % 4 == 0 ? text : text.PadRight(text.Length + 4 - text.Length % 4, '=');
        byte[] bytes = Convert.FromBase64String(padded);
        if (bytes.Length != 16)
        {
            throw new FormatException("A GeneralID is 16 bytes, not " + bytes.Length + ": " + text);
        }
        return FromBytes(bytes);
    }

    public static GeneralID FromBytes(byte[] bytes)
    {
        ulong high = 0, low = 0;
        for (int i = 0; i < 8; i++)
        {
            high = (high << 8) | bytes[i];
            low = (low << 8) | bytes[8 + i];
        }
        return new GeneralID(high, low);
    }

    public byte[] ToBytes()
    {
        var bytes = new byte[16];
        for (int i = 0; i < 8; i++)
        {
            bytes[i] = (byte)(high >> (56 - 8 * i));
            bytes[8 + i] = (byte)(low >> (56 - 8 * i));
        }
        return bytes;
    }

    public string ToBase64()
    {
        return Convert.ToBase64String(ToBytes()).TrimEnd('=');
    }

    public bool Equals(GeneralID other)
    {
        return high == other.high && low == other.low;
    }

    public override bool Equals(object obj)
    {
        return obj is GeneralID && Equals((GeneralID)obj);
    }

    public override int GetHashCode()
    {
        return (high ^ low).GetHashCode();
    }

    public static bool operator ==(GeneralID a, GeneralID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(GeneralID a, GeneralID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return ToBase64();
    }
}
