// Stand-in for UnityEngine's 2D colliders and bodies (Collider2D, CircleCollider2D, BoxCollider2D,
// Rigidbody2D) and the two 3D components the code names (Rigidbody, SphereCollider) (not Unity's code).
// The shapes are placed by their transform (position, rotation, scale); Physics2D queries them.
namespace UnityEngine
{
    public class Collider2D : Behaviour
    {
        public Collider2D() { Physics2D.Register(this); }

        public Vector2 offset { get; set; }
        public bool isTrigger { get; set; }

        /// <summary>Part of the scene's physics: its object active and the collider enabled.</summary>
        internal bool InWorld { get { return this && enabled && gameObject != null && gameObject.activeInHierarchy; } }

        /// <summary>The body the collider moves with: the nearest Rigidbody2D on its object or above.</summary>
        internal Rigidbody2D Body { get { return GetComponentInParent<Rigidbody2D>(); } }

        /// <summary>The shape in world space; null for a collider with no shape.</summary>
        internal virtual Shape2D WorldShape() { return null; }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Shape2D WorldShape()
        {
            var t = transform;
            var scale = t.lossyScale;
            return Shape2D.Circle(t.TransformPoint(offset), radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)));
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        internal override Shape2D WorldShape()
        {
            var t = transform;
            float hx = size.x / 2, hy = size.y / 2;
            return Shape2D.Polygon(new Vector2[]
            {
                t.TransformPoint(offset + new Vector2(-hx, -hy)),
                t.TransformPoint(offset + new Vector2(hx, -hy)),
                t.TransformPoint(offset + new Vector2(hx, hy)),
                t.TransformPoint(offset + new Vector2(-hx, hy)),
            });
        }
    }

    /// <summary>A 2D body: MovePosition takes effect at the next physics step; a body that is not
    /// kinematic moves by its velocity each step (there is no gravity or collision response here).</summary>
    public class Rigidbody2D : Component
    {
        internal bool m_HasMove;
        internal Vector2 m_MoveTo;

        public Rigidbody2D() { Physics2D.Register(this); }

        public Vector2 velocity { get; set; }
        public bool isKinematic { get; set; }
        public Vector2 position
        {
            get { return transform.position; }
            set { var p = transform.position; transform.position = new Vector3(value.x, value.y, p.z); }
        }

        public void MovePosition(Vector2 position)
        {
            m_HasMove = true;
            m_MoveTo = position;
        }

        internal void Step(float dt)
        {
            if (m_HasMove)
            {
                m_HasMove = false;
                position = m_MoveTo;
            }
            else if (!isKinematic && velocity != Vector2.zero)
                position += velocity * dt;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
    }

    public class SphereCollider : Component
    {
        public float radius { get; set; } = 0.5f;
    }
}
