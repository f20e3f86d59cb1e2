// Stand-in for UnityEngine.Physics2D and RaycastHit2D (not Unity's code): ray, circle-cast and overlap
// queries over the circle and box colliders of the scene, with layer masks; after each fixed step,
// bodies move and trigger enter/stay/exit messages go to the objects of each overlapping pair.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct RaycastHit2D
    {
        internal Collider2D m_Collider;

        public Collider2D collider { get { return m_Collider; } }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        static readonly List<Collider2D> s_Colliders = new List<Collider2D>();
        static readonly List<Rigidbody2D> s_Bodies = new List<Rigidbody2D>();
        // overlapping pairs (at least one trigger, at least one body) as of the last step, by instance ids
        static Dictionary<long, KeyValuePair<Collider2D, Collider2D>> s_Touching = new Dictionary<long, KeyValuePair<Collider2D, Collider2D>>();

        static Physics2D() { FrameLoop.FixedStepDone += Step; }

        internal static void Register(Collider2D c) { s_Colliders.Add(c); }
        internal static void Register(Rigidbody2D b) { s_Bodies.Add(b); }

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            var hits = Cast(origin, 0f, direction, distance, layerMask);
            return hits.Count > 0 ? hits[0] : new RaycastHit2D();
        }

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask)
        {
            return Fill(Cast(origin, 0f, direction, distance, layerMask), results);
        }

        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask)
        {
            return Fill(Cast(origin, radius, direction, distance, layerMask), results);
        }

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask)
        {
            return Overlap(Shape2D.Circle(point, radius), layerMask).FirstOrDefault();
        }

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results)
        {
            return OverlapCircleNonAlloc(point, radius, results, DefaultRaycastLayers);
        }

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask)
        {
            return Fill(Overlap(Shape2D.Circle(point, radius), layerMask), results);
        }

        /// <summary>The area is the axis-aligned box with corners pointA and pointB.</summary>
        public static int OverlapAreaNonAlloc(Vector2 pointA, Vector2 pointB, Collider2D[] results, int layerMask)
        {
            var min = new Vector2(Mathf.Min(pointA.x, pointB.x), Mathf.Min(pointA.y, pointB.y));
            var max = new Vector2(Mathf.Max(pointA.x, pointB.x), Mathf.Max(pointA.y, pointB.y));
            var area = Shape2D.Polygon(new[] { min, new Vector2(max.x, min.y), max, new Vector2(min.x, max.y) });
            return Fill(Overlap(area, layerMask), results);
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        /// <summary>The colliders in the scene (object active, collider enabled), with their shapes.</summary>
        static List<KeyValuePair<Collider2D, Shape2D>> Live(int layerMask)
        {
            s_Colliders.RemoveAll(c => c.m_Destroyed);
            var live = new List<KeyValuePair<Collider2D, Shape2D>>();
            foreach (var c in s_Colliders)
            {
                if (!c.InWorld || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                var shape = c.WorldShape();
                if (shape != null) live.Add(new KeyValuePair<Collider2D, Shape2D>(c, shape));
            }
            return live;
        }

        static List<Collider2D> Overlap(Shape2D query, int layerMask)
        {
            return Live(layerMask).Where(e => e.Value.Overlaps(query)).Select(e => e.Key).ToList();
        }

        /// <summary>Sweeps a circle (a ray when radius is 0) and returns the hits nearest first;
        /// a collider that the circle overlaps at the origin is hit at distance 0.</summary>
        static List<RaycastHit2D> Cast(Vector2 origin, float radius, Vector2 direction, float distance, int layerMask)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (var e in Live(layerMask))
            {
                float t;
                Vector2 point, normal;
                if (!e.Value.Cast(origin, radius, dir, distance, out t, out point, out normal)) continue;
                hits.Add(new RaycastHit2D { m_Collider = e.Key, point = point, normal = normal, distance = t });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        static long PairKey(Collider2D a, Collider2D b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? ((long)x << 32) | (uint)y : ((long)y << 32) | (uint)x;
        }

        /// <summary>One physics step: bodies move, then trigger messages for the pairs that began,
        /// go on or stopped overlapping (a pair needs a trigger and a body on one of its two sides).</summary>
        static void Step()
        {
            s_Bodies.RemoveAll(b => b.m_Destroyed);
            foreach (var b in s_Bodies.ToArray())
                if (b && b.gameObject.activeInHierarchy) b.Step(Time.fixedDeltaTime);

            var live = Live(~0);
            var bodies = live.Select(e => e.Key.Body).ToList();
            var now = new Dictionary<long, KeyValuePair<Collider2D, Collider2D>>();
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    Collider2D a = live[i].Key, b = live[j].Key;
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (bodies[i] == null && bodies[j] == null || bodies[i] == bodies[j]) continue;
                    if (live[i].Value.Overlaps(live[j].Value))
                        now[PairKey(a, b)] = new KeyValuePair<Collider2D, Collider2D>(a, b);
                }

            var before = s_Touching;
            s_Touching = now;
            foreach (var p in before)
                if (!now.ContainsKey(p.Key)) SendPair(p.Value, "OnTriggerExit2D");
            foreach (var p in now)
                SendPair(p.Value, before.ContainsKey(p.Key) ? "OnTriggerStay2D" : "OnTriggerEnter2D");
        }

        static void SendPair(KeyValuePair<Collider2D, Collider2D> pair, string message)
        {
            Send(pair.Key, pair.Value, message);
            Send(pair.Value, pair.Key, message);
        }

        /// <summary>Sends the message to every component of the collider's object, and of its body's
        /// object when that is another one, as Unity does.</summary>
        static void Send(Collider2D to, Collider2D other, string message)
        {
            if (!to) return;
            var go = to.gameObject;
            var body = to.Body;
            SendTo(go, other, message);
            if (body && body.gameObject != go) SendTo(body.gameObject, other, message);
        }

        static void SendTo(GameObject go, Collider2D other, string message)
        {
            foreach (var c in go.m_Components.ToArray())
                if (c) Messages.Send(c, message, other);
        }
    }

    /// <summary>A collider's shape in world space: a circle or a convex polygon (counter-clockwise).</summary>
    internal sealed class Shape2D
    {
        Vector2 m_Center;
        float m_Radius;
        Vector2[] m_Points;
        bool m_HasArea;

        public static Shape2D Circle(Vector2 center, float radius) { return new Shape2D { m_Center = center, m_Radius = radius }; }

        public static Shape2D Polygon(Vector2[] points)
        {
            float area = 0;
            for (int i = 0; i < points.Length; i++) area += Cross(points[i], points[(i + 1) % points.Length]);
            if (area < 0) Array.Reverse(points);
            return new Shape2D { m_Points = points, m_HasArea = area != 0 };
        }

        static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

        static Vector2 Outward(Vector2 a, Vector2 b)
        {
            var e = b - a;
            return new Vector2(e.y, -e.x).normalized;
        }

        /// <summary>Distance from p to the shape; 0 inside.</summary>
        public float Distance(Vector2 p)
        {
            if (m_Points == null) return Mathf.Max(0, (p - m_Center).magnitude - m_Radius);
            bool inside = m_HasArea;
            float best = float.MaxValue;
            for (int i = 0; i < m_Points.Length; i++)
            {
                Vector2 a = m_Points[i], b = m_Points[(i + 1) % m_Points.Length];
                if (Cross(b - a, p - a) < 0) inside = false;
                best = Mathf.Min(best, (p - ClosestOnSegment(a, b, p)).magnitude);
            }
            return inside ? 0 : best;
        }

        static Vector2 ClosestOnSegment(Vector2 a, Vector2 b, Vector2 p)
        {
            var e = b - a;
            float len2 = e.sqrMagnitude;
            if (len2 == 0) return a;
            return a + e * Mathf.Clamp01(Vector2.Dot(p - a, e) / len2);
        }

        /// <summary>The point of the shape nearest to p (p itself when inside).</summary>
        Vector2 Closest(Vector2 p)
        {
            if (m_Points == null)
            {
                var d = p - m_Center;
                return d.magnitude <= m_Radius ? p : m_Center + d.normalized * m_Radius;
            }
            if (Distance(p) == 0) return p;
            Vector2 best = p;
            float bestDist = float.MaxValue;
            for (int i = 0; i < m_Points.Length; i++)
            {
                var q = ClosestOnSegment(m_Points[i], m_Points[(i + 1) % m_Points.Length], p);
                float d = (p - q).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = q; }
            }
            return best;
        }

        public bool Overlaps(Shape2D other)
        {
            if (m_Points == null) return other.Distance(m_Center) <= m_Radius;
            if (other.m_Points == null) return Distance(other.m_Center) <= other.m_Radius;
            return !Separated(this, other) && !Separated(other, this);
        }

        // separating axis test over the edge normals of a
        static bool Separated(Shape2D a, Shape2D b)
        {
            for (int i = 0; i < a.m_Points.Length; i++)
            {
                var n = Outward(a.m_Points[i], a.m_Points[(i + 1) % a.m_Points.Length]);
                float maxA = a.m_Points.Max(p => Vector2.Dot(n, p)), minB = b.m_Points.Min(p => Vector2.Dot(n, p));
                if (minB > maxA) return true;
            }
            return false;
        }

        /// <summary>Sweeps a circle of the given radius from origin along dir (unit length, or zero)
        /// for up to maxDistance; gives the distance travelled, the contact point on the shape and the
        /// surface normal there. An overlap at the origin is a hit at 0, its normal against dir.</summary>
        public bool Cast(Vector2 origin, float radius, Vector2 dir, float maxDistance, out float t, out Vector2 point, out Vector2 normal)
        {
            t = 0; point = origin; normal = -dir;
            if (Distance(origin) <= radius)
            {
                point = Closest(origin);
                return maxDistance >= 0;
            }
            bool hit = false;
            t = float.MaxValue;
            if (m_Points == null)
            {
                float s;
                if (RayCircle(origin, dir, m_Center, m_Radius + radius, out s) && s < t)
                {
                    hit = true; t = s;
                    normal = (origin + dir * s - m_Center).normalized;
                    point = m_Center + normal * m_Radius;
                }
            }
            else
            {
                for (int i = 0; i < m_Points.Length; i++)
                {
                    Vector2 a = m_Points[i], b = m_Points[(i + 1) % m_Points.Length];
                    var n = Outward(a, b);
                    float denom = Vector2.Dot(n, dir);
                    if (denom < 0)
                    {
                        // the edge pushed out by the radius
                        float s = Vector2.Dot(n, a + n * radius - origin) / denom;
                        var c = origin + dir * s - n * radius;
                        float along = Vector2.Dot(c - a, (b - a).normalized);
                        if (s >= 0 && s < t && along >= 0 && along <= (b - a).magnitude)
                        {
                            hit = true; t = s; normal = n; point = c;
                        }
                    }
                    float v;
                    if (radius > 0 && RayCircle(origin, dir, a, radius, out v) && v < t)
                    {
                        hit = true; t = v; normal = (origin + dir * v - a).normalized; point = a;
                    }
                }
            }
            return hit && t <= maxDistance;
        }

        // first s >= 0 where |origin + dir*s - center| = r, for origin outside the circle
        static bool RayCircle(Vector2 origin, Vector2 dir, Vector2 center, float r, out float s)
        {
            s = 0;
            var m = origin - center;
            float b = Vector2.Dot(m, dir), c = m.sqrMagnitude - r * r, a = dir.sqrMagnitude;
            if (a == 0 || b > 0) return false;
            float disc = b * b - a * c;
            if (disc < 0) return false;
            s = (-b - Mathf.Sqrt(disc)) / a;
            return s >= 0;
        }
    }
}
