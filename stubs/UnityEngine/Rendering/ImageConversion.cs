// Stand-in for UnityEngine.ImageConversion: encodes a Texture2D's pixels as a PNG file (written here) or
// a JPG file (through the LibJpeg.NET package) (not Unity's code).
using System.IO;
using System.IO.Compression;
using System.Text;
using BitMiracle.LibJpeg;

namespace UnityEngine
{
    public static class ImageConversion
    {
        // the texture's rows run from the bottom up; image files run from the top down
        static byte[] Row(Color32[] pixels, int width, int height, int y, bool alpha)
        {
            int n = alpha ? 4 : 3;
            var row = new byte[width * n];
            for (int x = 0; x < width; x++)
            {
                var c = pixels[(height - 1 - y) * width + x];
                row[x * n] = c.r; row[x * n + 1] = c.g; row[x * n + 2] = c.b;
                if (alpha) row[x * n + 3] = c.a;
            }
            return row;
        }

        /// <summary>An 8-bit RGBA PNG.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var pixels = tex.GetPixels32();
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < tex.height; y++)
                {
                    z.WriteByte(0); // no filter
                    var row = Row(pixels, tex.width, tex.height, y, true);
                    z.Write(row, 0, row.Length);
                }
            var header = new MemoryStream();
            WriteBigEndian(header, (uint)tex.width);
            WriteBigEndian(header, (uint)tex.height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5); // 8 bits, RGBA, deflate, no filter choice, no interlace
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", raw.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>A JPG at quality 75, as Unity encodes by default.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex)
        {
            var pixels = tex.GetPixels32();
            var rows = new SampleRow[tex.height];
            for (int y = 0; y < tex.height; y++) rows[y] = new SampleRow(Row(pixels, tex.width, tex.height, y, false), tex.width, 8, 3);
            var output = new MemoryStream();
            using (var image = new JpegImage(rows, Colorspace.RGB))
                image.WriteJpeg(output, new CompressionParameters { Quality = 75 });
            return output.ToArray();
        }

        static void WriteBigEndian(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var typeBytes = Encoding.ASCII.GetBytes(type);
            WriteBigEndian(s, (uint)data.Length);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = Crc32(0xFFFFFFFF, typeBytes);
            WriteBigEndian(s, Crc32(crc, data) ^ 0xFFFFFFFF);
        }

        // the CRC-32 that PNG chunks carry (polynomial 0xEDB88320)
        static uint Crc32(uint crc, byte[] data)
        {
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }
    }
}
