// Stand-ins for UnityEngine.Shader, Material and MaterialPropertyBlock: shaders are known by name, and
// materials and property blocks hold their property values by property id (not Unity's code).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        public Shader() { }

        /// <summary>The same id for the same name, for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                int id;
                if (!s_Ids.TryGetValue(name, out id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        /// <summary>The shader of that name; there are no shader files here, so each name stands for one.</summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!s_Shaders.TryGetValue(name, out s)) s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        internal Component m_Owner; // the Renderer whose own copy this is
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_Values) m_Values[kv.Key] = kv.Value;
        }

        public Shader shader { get; private set; }

        public void SetColor(int nameID, Color value) { m_Values[nameID] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_Values[nameID] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetInt(int nameID, int value) { SetFloat(nameID, value); }
        public void SetVector(int nameID, Vector4 value) { m_Values[nameID] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { m_Values[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }

        // a texture's scale and offset are kept as one vector (scale x, y, offset x, y) under name + "_ST"
        Vector4 ScaleOffset(string name)
        {
            object v;
            return m_Values.TryGetValue(Shader.PropertyToID(name + "_ST"), out v) ? (Vector4)v : new Vector4(1, 1, 0, 0);
        }
        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = ScaleOffset(name);
            SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y));
        }
        public void SetTextureScale(string name, Vector2 value)
        {
            var st = ScaleOffset(name);
            SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w));
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            foreach (var kv in other.m_Values) m_Values[kv.Key] = kv.Value;
        }

        public void Clear() { m_Values.Clear(); }
        public void SetColor(int nameID, Color value) { m_Values[nameID] = value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_Values[nameID] = value; }
        public void SetVector(int nameID, Vector4 value) { m_Values[nameID] = value; }
        public void SetTexture(int nameID, Texture value) { m_Values[nameID] = value; }
    }
}
