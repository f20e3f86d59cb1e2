// Stand-in for UnityEngine.Gradient, GradientColorKey and GradientAlphaKey.
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        // Keys are expected in increasing time. A new gradient is plain opaque white.
        public GradientColorKey[] colorKeys { get; set; } = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        // Linear blend between the keys on each side of time, held flat beyond the ends.
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colorKeys != null && colorKeys.Length > 0)
            {
                int n = colorKeys.Length;
                if (time <= colorKeys[0].time) c = colorKeys[0].color;
                else if (time >= colorKeys[n - 1].time) c = colorKeys[n - 1].color;
                else
                {
                    int i = 0;
                    while (i < n - 2 && time >= colorKeys[i + 1].time) i++;
                    GradientColorKey k0 = colorKeys[i], k1 = colorKeys[i + 1];
                    c = Color.Lerp(k0.color, k1.color, (time - k0.time) / (k1.time - k0.time));
                }
            }
            float a = 1f;
            if (alphaKeys != null && alphaKeys.Length > 0)
            {
                int n = alphaKeys.Length;
                if (time <= alphaKeys[0].time) a = alphaKeys[0].alpha;
                else if (time >= alphaKeys[n - 1].time) a = alphaKeys[n - 1].alpha;
                else
                {
                    int i = 0;
                    while (i < n - 2 && time >= alphaKeys[i + 1].time) i++;
                    GradientAlphaKey k0 = alphaKeys[i], k1 = alphaKeys[i + 1];
                    a = Mathf.Lerp(k0.alpha, k1.alpha, (time - k0.time) / (k1.time - k0.time));
                }
            }
            c.a = a;
            return c;
        }
    }
}
