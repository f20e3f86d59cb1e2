// Stand-in for Unity's Instantiate: copies a GameObject with its children and components; references
// that point inside the copied hierarchy point at the copies, the controls' persistent listeners too (Unity's
// serialization rules, not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation, bool worldStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original is GameObject ? (GameObject)original : original is Component ? ((Component)original).gameObject : null;
            if (sourceGo == null)
            {
                var copy = original is Material ? new Material((Material)original) : (Object)Activator.CreateInstance(original.GetType(), true);
                if (!(original is Material)) CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CreateTree(sourceGo, map);
            root.name = sourceGo.name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
            var t = root.transform;
            if (placed)
            {
                t.SetParentRaw(parent);
                t.position = position;
                t.rotation = rotation;
            }
            else if (parent != null)
            {
                t.SetParentRaw(parent);
                if (worldStays) { t.position = sourceGo.transform.position; t.rotation = sourceGo.transform.rotation; }
            }
            // Awake and OnEnable run now for every active object of the copy
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Value is Component && !(pair.Value is Transform))
                    Lifecycle.ComponentAdded((Component)pair.Value);
            return (Object)map[original];
        }

        static GameObject CreateTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name);
            map[source] = go;
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            go.hideFlags = source.hideFlags;
            var st = source.transform;
            if (st is RectTransform) go.AddComponent<RectTransform>();
            var t = go.transform;
            map[st] = t;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            if (st is RectTransform)
            {
                var sr = (RectTransform)st; var r = (RectTransform)t;
                r.anchorMin = sr.anchorMin; r.anchorMax = sr.anchorMax; r.anchoredPosition = sr.anchoredPosition;
                r.sizeDelta = sr.sizeDelta; r.pivot = sr.pivot;
            }
            foreach (var c in source.m_Components)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour) ((Behaviour)copy).m_Enabled = ((Behaviour)c).m_Enabled;
                go.AttachComponent(copy);
                map[c] = copy;
            }
            foreach (var child in st.m_Children)
            {
                var childCopy = CreateTree(child.gameObject, map);
                childCopy.transform.SetParentRaw(t);
            }
            return go;
        }

        static bool IsStubType(Type t) { return t.Assembly == typeof(Object).Assembly; }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Object) && type != typeof(Component)
                && type != typeof(Behaviour) && type != typeof(MonoBehaviour) && type != typeof(object); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // the stand-ins' own components copy all their state; the game's copy what Unity serializes
                    bool serialized = IsStubType(type) || (f.IsPublic && !f.IsNotSerialized) || f.IsDefined(typeof(SerializeField), true);
                    // a control's event: the copy's own, with the original's persistent listeners
                    var unityEvent = f.GetValue(from) as Events.UnityEventBase;
                    if (unityEvent != null && f.IsInitOnly)
                    {
                        ((Events.UnityEventBase)f.GetValue(to)).CopyPersistentListeners(unityEvent, target => (Object)CopyValue(target, map, true));
                        continue;
                    }
                    if (!serialized || f.IsInitOnly || f.IsDefined(typeof(CompilerGeneratedAttribute), false) && !IsStubType(type)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, IsStubType(type)));
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map, bool shallow)
        {
            if (v == null) return null;
            object mapped;
            if (map.TryGetValue(v, out mapped)) return mapped;
            // Delegates are passed on as they are, so a public delegate field of a game script is
            // shared by the copy; Unity does not serialize delegates, so its copy keeps the
            // field's initial value.
            if (v is Object || v is string || v is Delegate || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (shallow) return v;
            var type = v.GetType();
            if (type.IsArray)
            {
                var src = (Array)v;
                var arr = Array.CreateInstance(type.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++) arr.SetValue(CopyValue(src.GetValue(i), map, false), i);
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) list.Add(CopyValue(item, map, false));
                return list;
            }
            if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false))
            {
                var copy = type.IsValueType ? v : Activator.CreateInstance(type, true);
                // Recording the copy makes fields that share one [Serializable] object share one
                // copy, and lets cycles end; Unity's serializer gives each field its own inline
                // copy instead.
                if (!type.IsValueType) map[v] = copy;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsInitOnly) f.SetValue(copy, CopyValue(f.GetValue(v), map, false));
                return copy;
            }
            return v;
        }
    }
}
