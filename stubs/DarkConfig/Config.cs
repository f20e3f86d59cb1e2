// Stand-in for DarkConfig.Config: loads config documents by name from the file manager's sources,
// reifies them into objects, and parses YAML text (with YamlDotNet).
using System;
using System.IO;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace DarkConfig
{
    public static class Config
    {
        static readonly ConfigFileManager s_fileManager = new ConfigFileManager();

        public static ConfigFileManager FileManager { get { return s_fileManager; } }

        /// <summary>Raised each time a preload has finished.</summary>
        public static event Action OnPreload;

        /// <summary>
        /// Reads every source's files. As under Unity, the reading starts on the next frame, so
        /// a handler attached to OnPreload right after this call is in time.
        /// </summary>
        public static void Preload(Action callback = null)
        {
            UnityEngine.FrameLoop.Post(() => s_fileManager.Preload(() =>
            {
                if (callback != null) callback();
                if (OnPreload != null) OnPreload();
            }));
        }

        /// <summary>The preloaded document of that name, or null when no source has it.</summary>
        public static DocNode Load(string filename)
        {
            return s_fileManager.LoadConfig(filename);
        }

        /// <summary>Calls cb with the document now, and again on each reload while cb returns true.</summary>
        public static void Load(string filename, ReloadDelegate cb)
        {
            var doc = s_fileManager.LoadConfig(filename);
            if (doc == null)
            {
                UnityEngine.Debug.LogError("DarkConfig: no config file named " + filename);
                return;
            }
            if (cb(doc))
                s_fileManager.RegisterReload(filename, cb);
        }

        /// <summary>Reifies the document into obj; an object (not a struct) is reified again on each reload.</summary>
        public static void Apply<T>(string filename, ref T obj)
        {
            var doc = s_fileManager.LoadConfig(filename);
            if (doc == null)
            {
                UnityEngine.Debug.LogError("DarkConfig: no config file named " + filename);
                return;
            }
            ConfigReifier.Reify(ref obj, doc);
            if (!typeof(T).IsValueType && obj != null)
            {
                T target = obj;
                s_fileManager.RegisterReload(filename, d => { ConfigReifier.Reify(ref target, d); return true; });
            }
        }

        /// <summary>Parses YAML text; filename names the document in SourceInformation.</summary>
        public static DocNode LoadDocFromString(string contents, string filename)
        {
            var yaml = new YamlStream();
            try
            {
                yaml.Load(new StringReader(contents));
            }
            catch (YamlException e)
            {
                throw new ParseException("YAML error in " + filename + ": " + e.Message, e);
            }
            if (yaml.Documents.Count == 0)
                return new ComposedDocNode(DocNodeType.Scalar, -1, filename);
            return FromYaml(yaml.Documents[0].RootNode, filename);
        }

        static DocNode FromYaml(YamlNode node, string filename)
        {
            string source = filename + " line " + node.Start.Line + " column " + node.Start.Column;
            var mapping = node as YamlMappingNode;
            if (mapping != null)
            {
                var dict = new ComposedDocNode(DocNodeType.Dictionary, mapping.Children.Count, source);
                foreach (var kvp in mapping.Children)
                {
                    var key = kvp.Key as YamlScalarNode;
                    if (key == null)
                        throw new ParseException("A key that is not a scalar in " + source, null);
                    dict[key.Value] = FromYaml(kvp.Value, filename);
                }
                return dict;
            }
            var sequence = node as YamlSequenceNode;
            if (sequence != null)
            {
                var list = new ComposedDocNode(DocNodeType.List, sequence.Children.Count, source);
                foreach (var child in sequence.Children)
                    list.Add(FromYaml(child, filename));
                return list;
            }
            var scalar = (YamlScalarNode)node;
            var value = new ComposedDocNode(DocNodeType.Scalar, -1, source);
            value.StringValue = IsNull(scalar) ? null : scalar.Value;
            return value;
        }

        /// <summary>YAML's plain nulls: ~, null, Null, NULL and nothing at all.</summary>
        static bool IsNull(YamlScalarNode scalar)
        {
            if (scalar.Style != ScalarStyle.Plain && scalar.Style != ScalarStyle.Any)
                return false;
            var v = scalar.Value;
            return v == null || v == "" || v == "~" || v == "null" || v == "Null" || v == "NULL";
        }
    }
}
