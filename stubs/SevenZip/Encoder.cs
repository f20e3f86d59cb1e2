// Stand-in for the LZMA SDK's SevenZip.Compression.LZMA.Encoder: raw LZMA compression, handed on
// to SharpCompress's LzmaStream.
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public class Encoder
    {
        const int DictionarySize = 1 << 22;
        const int FastBytes = 32;

        static LzmaEncoderProperties Settings() { return new LzmaEncoderProperties(false, DictionarySize, FastBytes); }

        /// <summary>Writes the 5 property bytes that Decoder.SetDecoderProperties takes.</summary>
        public void WriteCoderProperties(Stream outStream)
        {
            var props = new LzmaStream(Settings(), false, new MemoryStream()).Properties;
            outStream.Write(props, 0, props.Length);
        }

        /// <summary>Compresses inSize bytes of inStream (all of it when inSize is -1) into outStream, with no header.</summary>
        public void Code(Stream inStream, Stream outStream, long inSize, long outSize, ICodeProgress progress)
        {
            var lzma = new LzmaStream(Settings(), false, outStream);
            var buffer = new byte[1 << 16];
            long left = inSize < 0 ? long.MaxValue : inSize;
            while (left > 0)
            {
                int n = inStream.Read(buffer, 0, (int)System.Math.Min(buffer.Length, left));
                if (n <= 0) break;
                lzma.Write(buffer, 0, n);
                left -= n;
                if (progress != null) progress.SetProgress(inSize - left, -1);
            }
            lzma.Dispose();
        }
    }
}
