// Stand-in for UnityEngine.Resources: text assets come from Assets/Resources; other assets are what the
// host registered, else blank placeholders, as there is no art here (not Unity's code).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>();

        /// <summary>For the host: makes an asset (a prefab, say) loadable under its Resources path.</summary>
        public static void Register(string path, Object asset) { s_Registered[path] = asset; }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path, Type type)
        {
            Object found;
            if (s_Registered.TryGetValue(path, out found) && type.IsInstanceOfType(found)) return found;
            if (type == typeof(TextAsset))
            {
                foreach (var ext in new[] { ".bytes", ".txt", ".yaml", ".json", "" })
                {
                    var file = Path.Combine(Application.dataPath, "Resources", path + ext);
                    if (File.Exists(file)) return new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
                }
                return null;
            }
            if (type == typeof(GameObject) || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) return null;
            var blank = (Object)Activator.CreateInstance(type);
            blank.name = Path.GetFileName(path);
            return blank;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
