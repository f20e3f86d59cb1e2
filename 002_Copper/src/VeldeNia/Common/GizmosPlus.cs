using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// Gizmo shapes for OnDrawGizmos. Gizmos are editor art, and a player build has no scene view
    /// to draw them in, so these draw nothing.
    /// </summary>
    public static class GizmosPlus
    {
        public static void DrawCircle(Vector3 center, float radius, Color color)
        {
        }

        public static void DrawRect(Rect rect, Color color)
        {
        }

        public static void DrawArc(Vector3 center, float radius, float minAngle, float maxAngle, Color color)
        {
        }

        public static void DrawArrow(Vector3 from, Vector3 dir, Color color, float headWidth)
        {
        }
    }
}
