// Stand-ins for the renderer components: Renderer, SpriteRenderer, LineRenderer, TrailRenderer,
// MeshRenderer, SkinnedMeshRenderer and MeshFilter hold what they would draw; nothing draws (not Unity's code).
namespace UnityEngine
{
    public class Renderer : Component
    {
        Material m_SharedMaterial;
        readonly MaterialPropertyBlock m_PropertyBlock = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        /// <summary>Nothing is drawn, so a renderer covers only its own position.</summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial
        {
            get { return m_SharedMaterial; }
            set { m_SharedMaterial = value; }
        }

        /// <summary>This renderer's own copy of its material, made on first use, as Unity does.</summary>
        public Material material
        {
            get
            {
                if (m_SharedMaterial != null && m_SharedMaterial.m_Owner != this)
                    m_SharedMaterial = new Material(m_SharedMaterial) { name = m_SharedMaterial.name + " (Instance)", m_Owner = this };
                return m_SharedMaterial;
            }
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get { var m = material; return m == null ? new Material[0] : new[] { m }; }
            set { material = value.Length > 0 ? value[0] : null; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(m_PropertyBlock); }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) m_PropertyBlock.Clear();
            else m_PropertyBlock.CopyFrom(properties);
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[0];

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { System.Array.Resize(ref m_Positions, value); }
        }
        public void SetPosition(int index, Vector3 position) { m_Positions[index] = position; }
        public void SetPositions(Vector3[] positions)
        {
            System.Array.Copy(positions, m_Positions, Mathf.Min(positions.Length, m_Positions.Length));
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        Mesh m_SharedMesh;

        public Mesh sharedMesh { get { return m_SharedMesh; } set { m_SharedMesh = value; } }

        /// <summary>This filter's own copy of its mesh, made on first use, as Unity does; a new empty mesh if it has none.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_SharedMesh == null || m_SharedMesh.m_Owner != this)
                {
                    var name = m_SharedMesh == null ? "" : m_SharedMesh.name;
                    m_SharedMesh = m_SharedMesh == null ? new Mesh() : Object.Instantiate(m_SharedMesh);
                    m_SharedMesh.name = name + " Instance";
                    m_SharedMesh.m_Owner = this;
                }
                return m_SharedMesh;
            }
            set { m_SharedMesh = value; if (value != null) value.m_Owner = this; }
        }
    }
}
