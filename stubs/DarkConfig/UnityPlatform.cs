// Stand-in for DarkConfig.UnityPlatform: DarkConfig's hook into Unity. Setup registers the
// reifiers of the Unity types that configs hold (Vector2, Vector3, Color) and adds the object
// whose Update looks for hotloaded files, once a second, while the file manager hotloads.
//   Vector2: [x, y] or {x: , y: }        Vector3: [x, y, z] or {x: , y: , z: }
//   Color:   "#RRGGBB" or "#RRGGBBAA" (the # may be left out), [r, g, b(, a)] or {r: , g: , b: , a: }
//            with components from 0 to 1; alpha is 1 when not given.
using System;
using System.Globalization;
using UnityEngine;

namespace DarkConfig
{
    public class UnityPlatform : MonoBehaviour
    {
        static UnityPlatform s_instance;
        float m_nextCheck;

        public static void Setup()
        {
            ConfigReifier.Register<Vector2>((existing, doc) =>
            {
                var v = Floats(doc, "Vector2", new[] { "x", "y" }, new[] { 0f, 0f });
                return new Vector2(v[0], v[1]);
            });
            ConfigReifier.Register<Vector3>((existing, doc) =>
            {
                var v = Floats(doc, "Vector3", new[] { "x", "y", "z" }, new[] { 0f, 0f, 0f });
                return new Vector3(v[0], v[1], v[2]);
            });
            ConfigReifier.Register<Color>((existing, doc) =>
            {
                if (doc.Type == DocNodeType.Scalar) return HexColor(doc);
                var c = Floats(doc, "Color", new[] { "r", "g", "b", "a" }, new[] { 0f, 0f, 0f, 1f });
                return new Color(c[0], c[1], c[2], c[3]);
            });
            if (s_instance == null)
            {
                var go = new GameObject("DarkConfig");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<UnityPlatform>();
            }
        }

        void Update()
        {
            if (!Config.FileManager.IsHotloadingFiles || Time.realtimeSinceStartup < m_nextCheck) return;
            m_nextCheck = Time.realtimeSinceStartup + 1f;
            Config.FileManager.CheckHotload();
        }

        static float[] Floats(DocNode doc, string typeName, string[] names, float[] defaults)
        {
            var values = (float[])defaults.Clone();
            if (doc.Type == DocNodeType.List && doc.Count <= names.Length)
            {
                for (int i = 0; i < doc.Count; ++i) values[i] = doc[i].As<float>();
            }
            else if (doc.Type == DocNodeType.Dictionary)
            {
                for (int i = 0; i < names.Length; ++i)
                    if (doc.ContainsKey(names[i])) values[i] = doc[names[i]].As<float>();
            }
            else
            {
                throw new ParseException("Can't read a " + typeName + " from the " + doc.Type + " at " + doc.SourceInformation, null);
            }
            return values;
        }

        static Color HexColor(DocNode doc)
        {
            var hex = doc.StringValue.TrimStart('#');
            uint rgba;
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgba))
                throw new ParseException("'" + doc.StringValue + "' is no hex colour at " + doc.SourceInformation, null);
            if (hex.Length == 6) rgba = (rgba << 8) | 0xff;
            return new Color((rgba >> 24) / 255f, ((rgba >> 16) & 0xff) / 255f, ((rgba >> 8) & 0xff) / 255f, (rgba & 0xff) / 255f);
        }
    }
}
