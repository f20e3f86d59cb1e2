// Stand-in for the project's customised Standard Assets image effect UnityStandardAssets.ImageEffects.GlobalFog:
// it holds its settings; nothing draws.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class GlobalFog : MonoBehaviour
    {
        public float height = 1.0f;
        public float heightBottom;
        public float expAmount;
        public float noiseScale;
        public float noiseAmount;
    }
}
