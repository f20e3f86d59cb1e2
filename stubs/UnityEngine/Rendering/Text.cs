// Stand-ins for the text types of UnityEngine: TextMesh, Font (with its glyph table), TextGenerator and
// the enums they use. Nothing draws and there is no text layout here (not Unity's code).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public struct CharacterInfo
    {
        public int index;
        public int size;
        public FontStyle style;
        public int advance { get; set; }
    }

    public sealed class Font : Object
    {
        /// <summary>The glyphs the font holds (none unless given).</summary>
        public CharacterInfo[] characterInfo { get; set; } = new CharacterInfo[0];

        /// <summary>False when the font has no glyph for the character.</summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            foreach (var ci in characterInfo)
                if (ci.index == ch && (ci.size == 0 || ci.size == size) && ci.style == style)
                {
                    info = ci;
                    return true;
                }
            info = new CharacterInfo();
            return false;
        }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public struct UIVertex
    {
        public Vector3 position;
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public Vector2 generationExtents;
    }

    /// <summary>Text is not laid out here: Populate yields no glyph quads.</summary>
    public class TextGenerator
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();

        public IList<UIVertex> verts { get { return m_Verts; } }
        public void Invalidate() { m_Verts.Clear(); }
        public bool Populate(string str, TextGenerationSettings settings)
        {
            m_Verts.Clear();
            return true;
        }
    }
}
