// Stand-in for the LZMA SDK's SevenZip.Compression.LZMA.Decoder: raw LZMA decompression, handed on
// to SharpCompress's LzmaStream.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Decoder
    {
        byte[] m_properties;

        /// <summary>Takes the 5 property bytes that Encoder.WriteCoderProperties wrote.</summary>
        public void SetDecoderProperties(byte[] properties)
        {
            m_properties = (byte[])properties.Clone();
        }

        /// <summary>Decompresses outSize bytes from inStream into outStream.</summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            var lzma = new LzmaStream(m_properties, inStream, -1, outSize);
            var buffer = new byte[1 << 16];
            long done = 0;
            int n;
            while ((n = lzma.Read(buffer, 0, buffer.Length)) > 0)
            {
                outStream.Write(buffer, 0, n);
                done += n;
                if (progress != null) progress.SetProgress(-1, done);
            }
            if (done != outSize)
                throw new EndOfStreamException("LZMA data ended after " + done + " of " + outSize + " bytes");
        }
    }
}
