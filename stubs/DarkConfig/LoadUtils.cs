// Stand-in for DarkConfig.LoadUtils: dictionaries of configs whose entries inherit from each other.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DarkConfig
{
    public static class LoadUtils
    {
        /// <summary>
        /// Reads a dictionary document into container; then each entry whose getBasedOn names
        /// another entry takes that parent's value (after the parent took its own parent's) for
        /// every field that its own document doesn't set, except the unparentable ones.
        /// </summary>
        public static void SetParentDefaults<K, V>(ref Dictionary<K, V> container, DocNode doc, Func<V, K> getBasedOn,
            string[] unparentableFieldNames = null)
        {
            ConfigReifier.Reify(ref container, doc);
            var docs = new Dictionary<K, DocNode>();
            foreach (var kvp in doc.Pairs)
            {
                var keyNode = new ComposedDocNode(DocNodeType.Scalar, -1, kvp.Value.SourceInformation);
                keyNode.StringValue = kvp.Key;
                docs[keyNode.As<K>()] = kvp.Value;
            }
            var done = new HashSet<K>();
            foreach (var key in docs.Keys)
                Inherit(container, docs, key, getBasedOn, unparentableFieldNames, done, new HashSet<K>());
        }

        static void Inherit<K, V>(Dictionary<K, V> container, Dictionary<K, DocNode> docs, K key, Func<V, K> getBasedOn,
            string[] unparentable, HashSet<K> done, HashSet<K> visiting)
        {
            if (done.Contains(key)) return;
            if (!visiting.Add(key))
                throw new ParseException("Circular basedOn through '" + key + "' at " + docs[key].SourceInformation, null);
            var child = container[key];
            var parentKey = getBasedOn(child);
            if (parentKey != null)
            {
                V parent;
                if (!container.TryGetValue(parentKey, out parent))
                    throw new ParseException("'" + key + "' is based on unknown '" + parentKey + "' at " + docs[key].SourceInformation, null);
                Inherit(container, docs, parentKey, getBasedOn, unparentable, done, visiting);
                CopyUnset(parent, child, docs[key], unparentable);
            }
            done.Add(key);
        }

        static void CopyUnset(object parent, object child, DocNode childDoc, string[] unparentable)
        {
            foreach (var f in child.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (f.IsInitOnly || childDoc.ContainsKey(f.Name)) continue;
                if (unparentable != null && Array.IndexOf(unparentable, f.Name) >= 0) continue;
                f.SetValue(child, f.GetValue(parent));
            }
        }
    }
}
