// Stand-in for DarkConfig.ConfigReifier: turns a DocNode into objects by reflection over their
// fields (private ones too) and public settable properties, with custom reifiers registered by type and the
// FromDoc(existing, doc) methods that types declare.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DarkConfig
{
    public static class ConfigReifier
    {
        /// <summary>The options of calls that pass none. Strict until the program sets it.</summary>
        public static ConfigOptions DefaultOptions = ConfigOptions.None;

        static readonly Dictionary<Type, FromDocDelegate> s_registered = new Dictionary<Type, FromDocDelegate>();
        static readonly Dictionary<Type, List<Member>> s_members = new Dictionary<Type, List<Member>>();

        /// <summary>From now on, values of type T are read by del.</summary>
        public static void Register<T>(FromDocDelegate del)
        {
            s_registered[typeof(T)] = del;
        }

        /// <summary>Reads doc into obj; an object or collection already there is filled in place where it can be.</summary>
        public static void Reify<T>(ref T obj, DocNode doc, ConfigOptions? options = null)
        {
            obj = (T)Read(typeof(T), obj, doc, options ?? DefaultOptions);
        }

        /// <summary>Sets obj's fields from the keys of a dictionary doc (creating obj when null).</summary>
        public static void SetFieldsOnObject<T>(ref T obj, DocNode dict, ConfigOptions? options = null) where T : class
        {
            if (obj == null) obj = (T)Create(typeof(T), dict);
            SetFields(obj.GetType(), obj, dict, options ?? DefaultOptions);
        }

        public static void SetFieldsOnStruct<T>(ref T obj, DocNode dict, ConfigOptions? options = null) where T : struct
        {
            object boxed = obj;
            SetFields(typeof(T), boxed, dict, options ?? DefaultOptions);
            obj = (T)boxed;
        }

        static object Read(Type type, object existing, DocNode doc, ConfigOptions options)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if ((underlying != null || !type.IsValueType) && doc.Type == DocNodeType.Scalar && doc.StringValue == null)
                return null;

            FromDocDelegate del;
            if (s_registered.TryGetValue(type, out del))
                return del(existing, doc);
            if (underlying != null)
                return Read(underlying, existing, doc, options);
            if (type == typeof(DocNode))
                return doc;

            var fromDoc = type.GetMethod("FromDoc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null, new[] { type, typeof(DocNode) }, null);
            if (fromDoc != null && type.IsAssignableFrom(fromDoc.ReturnType))
            {
                if (existing == null && type.IsValueType) existing = Activator.CreateInstance(type);
                try
                {
                    return fromDoc.Invoke(null, new[] { existing, doc });
                }
                catch (TargetInvocationException e)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }

            if (type == typeof(string))
                return Scalar(doc, type);
            if (type.IsEnum)
                return ReadEnum(type, doc);
            if (type.IsPrimitive || type == typeof(decimal))
                return ReadPrimitive(type, doc);
            if (type.IsArray)
                return ReadArray(type.GetElementType(), existing as Array, doc, options);
            if (type.IsGenericType)
            {
                var def = type.GetGenericTypeDefinition();
                var args = type.GetGenericArguments();
                if (def == typeof(List<>) || def == typeof(IList<>) || def == typeof(ICollection<>) || def == typeof(IEnumerable<>))
                    return ReadList(args[0], existing as IList, doc, options);
                if (def == typeof(Dictionary<,>) || def == typeof(IDictionary<,>))
                    return ReadDictionary(args[0], args[1], existing as IDictionary, doc, options);
            }

            var obj = existing ?? Create(type, doc);
            SetFields(obj.GetType(), obj, doc, options);
            return obj;
        }

        static object Create(Type type, DocNode doc)
        {
            if (type.IsAbstract || type.IsInterface)
                throw new ParseException("Can't create an instance of " + type + " for " + doc.SourceInformation, null);
            return Activator.CreateInstance(type, true);
        }

        static string Scalar(DocNode doc, Type type)
        {
            if (doc.Type != DocNodeType.Scalar)
                throw new ParseException("Expected a scalar for " + type.Name + ", found a " + doc.Type + " at " + doc.SourceInformation, null);
            return doc.StringValue;
        }

        static object ReadEnum(Type type, DocNode doc)
        {
            var text = Scalar(doc, type);
            try
            {
                return Enum.Parse(type, text, true);
            }
            catch (ArgumentException e)
            {
                throw new ParseException("'" + text + "' is no " + type.Name + " at " + doc.SourceInformation, e);
            }
        }

        static object ReadPrimitive(Type type, DocNode doc)
        {
            var text = Scalar(doc, type);
            if (type == typeof(bool))
            {
                switch (text.ToLowerInvariant())
                {
                    case "true": case "yes": case "on": return true;
                    case "false": case "no": case "off": return false;
                }
                throw new ParseException("'" + text + "' is no bool at " + doc.SourceInformation, null);
            }
            try
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                if (e is FormatException || e is OverflowException || e is InvalidCastException)
                    throw new ParseException("'" + text + "' is no " + type.Name + " at " + doc.SourceInformation, e);
                throw;
            }
        }

        static void ExpectType(DocNode doc, DocNodeType expected, Type type)
        {
            if (doc.Type != expected)
                throw new ParseException("Expected a " + expected + " for " + type.Name + ", found a " + doc.Type + " at " + doc.SourceInformation, null);
        }

        static Array ReadArray(Type elementType, Array existing, DocNode doc, ConfigOptions options)
        {
            ExpectType(doc, DocNodeType.List, elementType.MakeArrayType());
            var array = existing != null && existing.Length == doc.Count ? existing : Array.CreateInstance(elementType, doc.Count);
            for (int i = 0; i < doc.Count; ++i)
            {
                var old = existing != null && i < existing.Length ? existing.GetValue(i) : null;
                array.SetValue(Read(elementType, old, doc[i], options), i);
            }
            return array;
        }

        static IList ReadList(Type elementType, IList existing, DocNode doc, ConfigOptions options)
        {
            var listType = typeof(List<>).MakeGenericType(elementType);
            ExpectType(doc, DocNodeType.List, listType);
            var list = existing ?? (IList)Activator.CreateInstance(listType);
            var values = new List<object>(doc.Count);
            for (int i = 0; i < doc.Count; ++i)
                values.Add(Read(elementType, i < list.Count ? list[i] : null, doc[i], options));
            list.Clear();
            foreach (var v in values) list.Add(v);
            return list;
        }

        static IDictionary ReadDictionary(Type keyType, Type valueType, IDictionary existing, DocNode doc, ConfigOptions options)
        {
            var dictType = typeof(Dictionary<,>).MakeGenericType(keyType, valueType);
            ExpectType(doc, DocNodeType.Dictionary, dictType);
            var dict = existing ?? (IDictionary)Activator.CreateInstance(dictType);
            var pairs = new List<KeyValuePair<object, object>>(doc.Count);
            foreach (var kvp in doc.Pairs)
            {
                object key = kvp.Key;
                if (keyType != typeof(string))
                {
                    var keyNode = new ComposedDocNode(DocNodeType.Scalar, -1, kvp.Value.SourceInformation);
                    keyNode.StringValue = kvp.Key;
                    key = Read(keyType, null, keyNode, options);
                }
                var old = dict.Contains(key) ? dict[key] : null;
                pairs.Add(new KeyValuePair<object, object>(key, Read(valueType, old, kvp.Value, options)));
            }
            dict.Clear();
            foreach (var p in pairs) dict[p.Key] = p.Value;
            return dict;
        }

        class Member
        {
            public string Name;
            public Type Type;
            public FieldInfo Field;
            public PropertyInfo Property;
            public bool Mandatory;
            public bool AllowMissing;

            public object Get(object obj) { return Field != null ? Field.GetValue(obj) : Property.GetValue(obj); }
            public void Set(object obj, object value) { if (Field != null) Field.SetValue(obj, value); else Property.SetValue(obj, value); }
        }

        /// <summary>
        /// The fields, private and readonly ones too (not the compiler's backing fields), and the
        /// public settable properties, without ConfigIgnore. A member's own ConfigMandatory or
        /// ConfigAllowMissing goes before the one on its class.
        /// </summary>
        static List<Member> MembersOf(Type type)
        {
            List<Member> members;
            if (s_members.TryGetValue(type, out members)) return members;
            members = new List<Member>();
            bool allMandatory = type.IsDefined(typeof(global::ConfigMandatoryAttribute), true);
            bool allAllowMissing = type.IsDefined(typeof(global::ConfigAllowMissingAttribute), true);
            foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (!f.IsDefined(typeof(CompilerGeneratedAttribute), false) && !f.IsDefined(typeof(global::ConfigIgnoreAttribute), true))
                    members.Add(NewMember(f, f.FieldType, f, null, allMandatory, allAllowMissing));
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(global::ConfigIgnoreAttribute), true))
                    members.Add(NewMember(p, p.PropertyType, null, p, allMandatory, allAllowMissing));
            s_members[type] = members;
            return members;
        }

        static Member NewMember(MemberInfo info, Type type, FieldInfo f, PropertyInfo p, bool allMandatory, bool allAllowMissing)
        {
            bool mandatory = info.IsDefined(typeof(global::ConfigMandatoryAttribute), true);
            bool allowMissing = info.IsDefined(typeof(global::ConfigAllowMissingAttribute), true);
            if (!mandatory && !allowMissing)
            {
                mandatory = allMandatory;
                allowMissing = allAllowMissing;
            }
            return new Member { Name = info.Name, Type = type, Field = f, Property = p, Mandatory = mandatory, AllowMissing = allowMissing };
        }

        /// <summary>The doc's key for a member: the same name, else the same name in another case.</summary>
        static string KeyFor(DocNode doc, string name)
        {
            if (doc.ContainsKey(name)) return name;
            foreach (var kvp in doc.Pairs)
                if (string.Equals(kvp.Key, name, StringComparison.OrdinalIgnoreCase)) return kvp.Key;
            return null;
        }

        static void SetFields(Type type, object obj, DocNode doc, ConfigOptions options)
        {
            ExpectType(doc, DocNodeType.Dictionary, type);
            var used = new HashSet<string>();
            foreach (var m in MembersOf(type))
            {
                var key = KeyFor(doc, m.Name);
                if (key != null)
                {
                    used.Add(key);
                    m.Set(obj, Read(m.Type, m.Get(obj), doc[key], options));
                    continue;
                }
                string missing = "Missing field '" + m.Name + "' of " + type.Name + " at " + doc.SourceInformation;
                if (m.Mandatory)
                    throw new ParseException("Missing mandatory field '" + m.Name + "' of " + type.Name + " at " + doc.SourceInformation, null);
                if (m.AllowMissing || (options & ConfigOptions.AllowMissingFields) != 0)
                    continue;
                if ((options & ConfigOptions.DontErrorOnMissingFields) != 0)
                    UnityEngine.Debug.LogWarning(missing);
                else
                    throw new ParseException(missing, null);
            }
            if ((options & ConfigOptions.AllowMissingExtraKeys) != 0)
                return;
            foreach (var kvp in doc.Pairs)
            {
                if (used.Contains(kvp.Key)) continue;
                string extra = "Extra field '" + kvp.Key + "' for " + type.Name + " at " + doc.SourceInformation;
                if ((options & ConfigOptions.DontErrorOnDeprecatedFields) != 0)
                    UnityEngine.Debug.LogWarning(extra);
                else
                    throw new ParseException(extra, null);
            }
        }
    }
}
