// Stand-ins for UnityEngine.Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility: the canvas
// components hold their values; nothing draws (not Unity's code).
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;

        /// <summary>There is no layout or mesh to bring up to date here.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class CanvasRenderer : Component { }

    public static class RectTransformUtility
    {
        /// <summary>Where the screen point falls on the rect's plane, in the rect's local space: the point
        /// where the camera's ray through it meets the plane (with no camera, as for a screen-space overlay
        /// canvas, screen points are world x and y). False when the ray misses the plane.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            var ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            float enter;
            if (!plane.Raycast(ray, out enter)) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(enter));
            return true;
        }
    }
}
