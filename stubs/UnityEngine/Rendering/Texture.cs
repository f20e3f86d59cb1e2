// Stand-ins for the textures: Texture, Texture2D and Texture3D (holding their pixels) and RenderTexture.
// Nothing draws, so what is read back from the screen is blank (not Unity's code).
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, R8 = 16 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_Pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }

        /// <summary>Row by row from the bottom left, as Unity lays them out.</summary>
        public Color32[] GetPixels32() { return (Color32[])m_Pixels.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != m_Pixels.Length) throw new UnityException("Texture has " + m_Pixels.Length + " pixels, " + colors.Length + " given");
            colors.CopyTo(m_Pixels, 0);
        }

        /// <summary>The pixels live in memory here: there is nothing to upload.</summary>
        public void Apply() { }

        /// <summary>Reads a region of the screen, which is blank (black) as nothing draws.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var black = new Color32(0, 0, 0, 255);
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= 0 && ty >= 0 && tx < width && ty < height) m_Pixels[ty * width + tx] = black;
                }
        }
    }

    public sealed class Texture3D : Texture
    {
        Color[] m_Pixels;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            m_Pixels = new Color[width * height * depth];
        }

        public int depth { get; private set; }

        /// <summary>Slice by slice, each row by row from the bottom left.</summary>
        public Color[] GetPixels() { return (Color[])m_Pixels.Clone(); }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_Pixels.Length) throw new UnityException("Texture has " + m_Pixels.Length + " pixels, " + colors.Length + " given");
            colors.CopyTo(m_Pixels, 0);
        }

        /// <summary>The pixels live in memory here: there is nothing to upload.</summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; private set; }
        public RenderTextureFormat format { get; private set; }

        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }
    }
}
