// Stand-in for DarkConfig.ComposedDocNode: a DocNode built in memory (from YAML or from a binary bundle).
using System.Collections.Generic;

namespace DarkConfig
{
    public class ComposedDocNode : DocNode
    {
        readonly DocNodeType m_type;
        readonly string m_sourceInformation;
        readonly List<DocNode> m_list;
        readonly List<KeyValuePair<string, DocNode>> m_pairs;
        readonly Dictionary<string, int> m_keyIndex;
        string m_value;

        public ComposedDocNode(DocNodeType type, int size = -1, string sourceInformation = null)
        {
            m_type = type;
            m_sourceInformation = sourceInformation;
            if (type == DocNodeType.List)
            {
                m_list = size > 0 ? new List<DocNode>(size) : new List<DocNode>();
            }
            else if (type == DocNodeType.Dictionary)
            {
                m_pairs = size > 0 ? new List<KeyValuePair<string, DocNode>>(size) : new List<KeyValuePair<string, DocNode>>();
                m_keyIndex = size > 0 ? new Dictionary<string, int>(size) : new Dictionary<string, int>();
            }
        }

        public override DocNodeType Type { get { return m_type; } }

        public override string SourceInformation { get { return m_sourceInformation; } }

        public override DocNode this[int index]
        {
            get { Expect(DocNodeType.List); return m_list[index]; }
            set { Expect(DocNodeType.List); m_list[index] = value; }
        }

        public override DocNode this[string key]
        {
            get
            {
                Expect(DocNodeType.Dictionary);
                int i;
                if (!m_keyIndex.TryGetValue(key, out i))
                    throw new KeyNotFoundException("No key '" + key + "' in " + m_sourceInformation);
                return m_pairs[i].Value;
            }
            set
            {
                Expect(DocNodeType.Dictionary);
                int i;
                if (m_keyIndex.TryGetValue(key, out i))
                {
                    m_pairs[i] = new KeyValuePair<string, DocNode>(key, value);
                }
                else
                {
                    m_keyIndex[key] = m_pairs.Count;
                    m_pairs.Add(new KeyValuePair<string, DocNode>(key, value));
                }
            }
        }

        public override int Count
        {
            get
            {
                if (m_type == DocNodeType.List) return m_list.Count;
                Expect(DocNodeType.Dictionary);
                return m_pairs.Count;
            }
        }

        public override IEnumerable<KeyValuePair<string, DocNode>> Pairs
        {
            get { Expect(DocNodeType.Dictionary); return m_pairs; }
        }

        public override IEnumerable<DocNode> Values
        {
            get
            {
                if (m_type == DocNodeType.List) return m_list;
                Expect(DocNodeType.Dictionary);
                return DictionaryValues();
            }
        }

        IEnumerable<DocNode> DictionaryValues()
        {
            foreach (var kvp in m_pairs) yield return kvp.Value;
        }

        public override string StringValue
        {
            get { Expect(DocNodeType.Scalar); return m_value; }
            set { Expect(DocNodeType.Scalar); m_value = value; }
        }

        /// <summary>False for a node that is no dictionary.</summary>
        public override bool ContainsKey(string key)
        {
            return m_type == DocNodeType.Dictionary && m_keyIndex.ContainsKey(key);
        }

        /// <summary>Appends an element to a list.</summary>
        public void Add(DocNode d)
        {
            Expect(DocNodeType.List);
            m_list.Add(d);
        }

        void Expect(DocNodeType type)
        {
            if (m_type != type)
                throw new ParseException("Expected a " + type + " node, found a " + m_type + " at " + m_sourceInformation, null);
        }
    }
}
