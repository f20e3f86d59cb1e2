// Stand-in for UnityEngine.Sprite: a part of a texture, with its pivot (not Unity's code).
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        /// <summary>A blank sprite (Resources gives these where there is no art).</summary>
        public Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }
        public Vector2 pivot { get; private set; }

        /// <summary>pivot is given 0..1 across the rect and kept in pixels, as Unity keeps it.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }
    }
}
