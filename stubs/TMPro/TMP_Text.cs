// Stand-ins for TextMesh Pro's text components: TMP_Text (a uGUI graphic, as in TextMesh Pro),
// TextMeshProUGUI for canvases and TextMeshPro for the world. They hold their text; nothing draws.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";

        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public virtual Vector4 margin { get; set; }

        public void SetText(string text) { this.text = text; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
