using UnityEngine;

namespace SpriteExtensions
{
    public static class SpriteExtensions
    {
        /// <summary>
        /// The world bounds around every renderer at or below t; centred on t with zero size when
        /// there is none.
        /// </summary>
        public static Bounds GetFullRenderedBounds(this Transform t)
        {
            Renderer[] renderers = t.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
                return new Bounds(t.position, Vector3.zero);
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }
    }
}
