// Stand-ins for the uGUI graphics: Graphic, MaskableGraphic, Text, Image and RawImage hold what they would
// draw; nothing draws (not Unity's code).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        readonly TextGenerator m_Generator = new TextGenerator();

        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }

        /// <summary>
        /// Nothing here ever fills this generator, whereas uGUI's Text populates it with its text
        /// on each rebuild.
        /// </summary>
        public TextGenerator cachedTextGenerator { get { return m_Generator; } }
        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            return new TextGenerationSettings { font = font, fontSize = fontSize, fontStyle = fontStyle, textAnchor = alignment, generationExtents = extents };
        }
    }

    public class Image : MaskableGraphic
    {
        float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
