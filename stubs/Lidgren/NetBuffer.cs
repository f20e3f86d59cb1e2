// Stand-in for Lidgren.Network.NetBuffer (lidgren-network-gen3): a bit-packed message buffer, not
// Lidgren's code. Values are written low bit first into bytes in order (little-endian), with no
// padding between them: a bool takes one bit, so what follows it sits at an odd bit position.
// Every Write has the Read that gives its value back, bit for bit.
using System;
using System.Text;

namespace Lidgren.Network
{
    public class NetBuffer
    {
        internal byte[] m_data;
        internal int m_bitLength;
        long m_readPosition;

        public NetBuffer() : this(16)
        {
        }

        internal NetBuffer(int capacityBytes)
        {
            m_data = new byte[Math.Max(1, capacityBytes)];
        }

        /// <summary>Length of the written data, in bits.</summary>
        public int LengthBits
        {
            get { return m_bitLength; }
            set { EnsureBits(value); m_bitLength = value; }
        }

        /// <summary>Length of the written data, in whole bytes (a started byte counts).</summary>
        public int LengthBytes
        {
            get { return (m_bitLength + 7) >> 3; }
            set { LengthBits = value * 8; }
        }

        /// <summary>The read position, in bits.</summary>
        public long Position
        {
            get { return m_readPosition; }
            set { m_readPosition = value; }
        }

        void EnsureBits(int bits)
        {
            int bytes = (bits + 7) >> 3;
            if (m_data.Length < bytes)
                Array.Resize(ref m_data, Math.Max(bytes, m_data.Length * 2));
        }

        void PutBits(int at, ulong value, int bits)
        {
            while (bits > 0)
            {
                int index = at >> 3, shift = at & 7;
                int n = Math.Min(8 - shift, bits);
                int mask = ((1 << n) - 1) << shift;
                m_data[index] = (byte)((m_data[index] & ~mask) | (((int)value << shift) & mask));
                value >>= n;
                bits -= n;
                at += n;
            }
        }

        void WriteBits(ulong value, int bits)
        {
            EnsureBits(m_bitLength + bits);
            PutBits(m_bitLength, value, bits);
            m_bitLength += bits;
        }

        ulong ReadBits(int bits)
        {
            // This stub throws on every read past the written bits, in any build, unlike Lidgren,
            // whose reads check for this only with a debug-build assert.
            if (m_readPosition < 0 || m_readPosition + bits > m_bitLength)
                throw new NetException("Trying to read past the buffer size: " + bits + " bits at " + m_readPosition + " of " + m_bitLength);
            ulong result = 0;
            int at = (int)m_readPosition, done = 0;
            while (done < bits)
            {
                int index = at >> 3, shift = at & 7;
                int n = Math.Min(8 - shift, bits - done);
                result |= (ulong)((m_data[index] >> shift) & ((1 << n) - 1)) << done;
                done += n;
                at += n;
            }
            m_readPosition = at;
            return result;
        }

        public void Write(bool value) { WriteBits(value ? 1UL : 0UL, 1); }
        public void Write(byte source) { WriteBits(source, 8); }
        public void Write(sbyte source) { WriteBits((byte)source, 8); }
        public void Write(short source) { WriteBits((ushort)source, 16); }
        public void Write(ushort source) { WriteBits(source, 16); }
        public void Write(int source) { WriteBits((uint)source, 32); }
        public void Write(uint source) { WriteBits(source, 32); }
        public void Write(long source) { WriteBits((ulong)source, 64); }
        public void Write(ulong source) { WriteBits(source, 64); }
        public void Write(float source) { WriteBits((uint)BitConverter.SingleToInt32Bits(source), 32); }
        public void Write(double source) { WriteBits((ulong)BitConverter.DoubleToInt64Bits(source), 64); }

        public bool ReadBoolean() { return ReadBits(1) != 0; }
        public byte ReadByte() { return (byte)ReadBits(8); }
        public sbyte ReadSByte() { return (sbyte)(byte)ReadBits(8); }
        public short ReadInt16() { return (short)(ushort)ReadBits(16); }
        public ushort ReadUInt16() { return (ushort)ReadBits(16); }
        public int ReadInt32() { return (int)(uint)ReadBits(32); }
        public uint ReadUInt32() { return (uint)ReadBits(32); }
        public long ReadInt64() { return (long)ReadBits(64); }
        public ulong ReadUInt64() { return ReadBits(64); }
        public float ReadFloat() { return BitConverter.Int32BitsToSingle((int)(uint)ReadBits(32)); }
        public float ReadSingle() { return ReadFloat(); }
        public double ReadDouble() { return BitConverter.Int64BitsToDouble((long)ReadBits(64)); }

        /// <summary>Writes the bytes as they are, with no length before them.</summary>
        public void Write(byte[] source)
        {
            Write(source, 0, source.Length);
        }

        public void Write(byte[] source, int offset, int numberOfBytes)
        {
            EnsureBits(m_bitLength + numberOfBytes * 8);
            if ((m_bitLength & 7) == 0)
            {
                Buffer.BlockCopy(source, offset, m_data, m_bitLength >> 3, numberOfBytes);
                m_bitLength += numberOfBytes * 8;
                return;
            }
            for (int i = 0; i < numberOfBytes; i++)
                WriteBits(source[offset + i], 8);
        }

        public byte[] ReadBytes(int numberOfBytes)
        {
            if (numberOfBytes < 0 || m_readPosition + (long)numberOfBytes * 8 > m_bitLength)
                throw new NetException("Trying to read " + numberOfBytes + " bytes past the buffer size");
            var result = new byte[numberOfBytes];
            if ((m_readPosition & 7) == 0)
            {
                Buffer.BlockCopy(m_data, (int)(m_readPosition >> 3), result, 0, numberOfBytes);
                m_readPosition += numberOfBytes * 8;
                return result;
            }
            for (int i = 0; i < numberOfBytes; i++)
                result[i] = (byte)ReadBits(8);
            return result;
        }

        /// <summary>Appends the other buffer's written bits (all LengthBits of them).</summary>
        public void Write(NetBuffer buffer)
        {
            int whole = buffer.m_bitLength >> 3, rest = buffer.m_bitLength & 7;
            Write(buffer.m_data, 0, whole);
            if (rest != 0)
                WriteBits((ulong)(buffer.m_data[whole] & ((1 << rest) - 1)), rest);
        }

        /// <summary>Overwrites the 8 bits at a bit offset, lengthening the buffer if they reach past it.</summary>
        public void WriteAt(int offset, byte source)
        {
            EnsureBits(offset + 8);
            PutBits(offset, source, 8);
            m_bitLength = Math.Max(m_bitLength, offset + 8);
        }

        /// <summary>7 bits a byte, low group first; the top bit says another byte follows. Returns the bytes written.</summary>
        public int WriteVariableUInt32(uint value)
        {
            int count = 1;
            while (value >= 0x80)
            {
                WriteBits((value & 0x7F) | 0x80, 8);
                value >>= 7;
                count++;
            }
            WriteBits(value, 8);
            return count;
        }

        /// <summary>Zigzag (0, -1, 1, -2 ... as 0, 1, 2, 3 ...) then as WriteVariableUInt32.</summary>
        public int WriteVariableInt32(int value)
        {
            return WriteVariableUInt32((uint)((value << 1) ^ (value >> 31)));
        }

        public uint ReadVariableUInt32()
        {
            uint result = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                uint b = (uint)ReadBits(8);
                result |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return result;
            }
            throw new NetException("Bad 7-bit encoded integer");
        }

        public int ReadVariableInt32()
        {
            uint n = ReadVariableUInt32();
            return (int)(n >> 1) ^ -(int)(n & 1);
        }

        /// <summary>A variable-length byte count, then the UTF-8 bytes; null is written as the empty string.</summary>
        public void Write(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                WriteVariableUInt32(0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            WriteVariableUInt32((uint)bytes.Length);
            Write(bytes);
        }

        public string ReadString()
        {
            uint count = ReadVariableUInt32();
            if (count == 0)
                return string.Empty;
            if (count > (m_bitLength - m_readPosition) / 8)
                throw new NetException("String length " + count + " exceeds the remaining message data");
            return Encoding.UTF8.GetString(ReadBytes((int)count));
        }

        /// <summary>The value's place between min and max, in numberOfBits bits (min to max must hold the value).</summary>
        public void WriteRangedSingle(float value, float min, float max, int numberOfBits)
        {
            // This stub does not check that value lies between min and max, unlike Lidgren, whose
            // WriteRangedSingle asserts it in debug builds.
            ulong steps = (1UL << numberOfBits) - 1;
            float unit = (value - min) / (max - min);
            WriteBits((ulong)(unit * steps), numberOfBits);
        }

        public float ReadRangedSingle(float min, float max, int numberOfBits)
        {
            ulong steps = (1UL << numberOfBits) - 1;
            return min + (max - min) * ReadBits(numberOfBits) / steps;
        }
    }
}
