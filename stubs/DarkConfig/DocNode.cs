// Stand-in for DarkConfig.DocNode: one node of a config document (a dictionary, a list or a scalar).
using System.Collections.Generic;

namespace DarkConfig
{
    public abstract class DocNode
    {
        public abstract DocNodeType Type { get; }

        /// <summary>The element of a list.</summary>
        public abstract DocNode this[int index] { get; set; }

        /// <summary>The value of a dictionary's key.</summary>
        public abstract DocNode this[string key] { get; set; }

        /// <summary>The number of elements of a list or of pairs of a dictionary.</summary>
        public abstract int Count { get; }

        /// <summary>A dictionary's pairs, in document order.</summary>
        public abstract IEnumerable<KeyValuePair<string, DocNode>> Pairs { get; }

        /// <summary>A list's elements, or a dictionary's values, in document order.</summary>
        public abstract IEnumerable<DocNode> Values { get; }

        /// <summary>A scalar's text; null for a YAML null.</summary>
        public abstract string StringValue { get; set; }

        /// <summary>Where the node comes from, for error messages.</summary>
        public abstract string SourceInformation { get; }

        public abstract bool ContainsKey(string key);
    }
}
