using System.Collections;
using System.Collections.Generic;
using System.Text;
using DarkConfig;

namespace VeldeNia.Common
{
    // Tag is a global identifier for some string which is represented as a bit flag.
    // Further Tags are placed in a TagSet for bitwise set operations.
    // This allows for an efficient method for querying groups, associations, tiers, whatever, with reasonable limits.
    public struct Tag
    {
        /// <summary>
        /// Index into Manager.tagNames. A default Tag has index 0, which is whichever name was
        /// registered first.
        /// </summary>
        internal int bitIndex;

        /// <summary>
        /// Registers nothing. An index with no registered name makes ToString throw.
        /// </summary>
        public static Tag Create(int bitIndex)
        {
            return new Tag { bitIndex = bitIndex };
        }

        // warning: slow
        // use this sparingly
        // for instance, for Tags use TagSet
        // use this for designerly things like events or some debugging
        public static Tag Create(string tagName)
        {
            return Manager.GetFromString(tagName);
        }

        public override string ToString()
        {
            return Manager.tagNames[this.bitIndex];
        }
    }

    // A set of tags.
    //
    // Tags are an efficient way to store silly meta information.
    // Query by Union, Intersection and other operations.
    public class TagSet
    {
        internal const int chunkSize = 32; // arbitrary choice
        /// <summary>
        /// Rounds the tag count registered so far up to whole 32-bit chunks, plus one spare chunk.
        /// For example, 40 tags give 64 bits and 0 tags give 32 bits.
        /// </summary>
        internal System.Collections.BitArray bits = new BitArray((Manager.tagNames.Count / chunkSize + 1) * chunkSize, false);

        public TagSet()
        {
        }

        /// <summary>
        /// Number of set bits. Add and Remove change it only when a bit flips, so duplicates are
        /// counted once.
        /// </summary>
        public int Count { get; private set; }

        public static TagSet Create(params string[] tagNames)
        {
            return CreateL(tagNames);
        }

        public static TagSet CreateL(IEnumerable<string> tagNames)
        {
            TagSet tagSet = new TagSet();

            foreach (string tagName in tagNames)
            {
                tagSet.Add(Tag.Create(tagName));
            }

            return tagSet;
        }

        public void Add(Tag tag)
        {
            // grow if necessary
            while (bits.Count <= tag.bitIndex)
            {
                Append(new BitArray(chunkSize, false));
            }

            if (!bits[tag.bitIndex])
            {
                bits[tag.bitIndex] = true;
                this.Count += 1;
            }
        }

        /// <summary>
        /// Copies bit by bit into a new array, so each growth costs the full current length.
        /// </summary>
        void Append(BitArray _bits)
        {
            BitArray original = this.bits;
            this.bits = new BitArray(original.Count + _bits.Count, false);

            // copy in
            for (int i = 0; i < original.Count; i++)
            {
                this.bits[i] = original[i];
            }

            // append
            for (int i = 0; i < _bits.Count; i++)
            {
                this.bits[original.Count + i] = _bits[i];
            }
        }

        public void Remove(Tag tag)
        {
            // Bits past the array were never set, so there is nothing to clear.
            if (tag.bitIndex >= this.bits.Count)
            {
                // always remove
                return;
            }

            if (bits[tag.bitIndex])
            {
                bits[tag.bitIndex] = false;
                this.Count -= 1;
            }
        }

        public bool Has(Tag tag)
        {
            if (tag.bitIndex >= this.bits.Count)
            {
                return false;
            }

            return bits[tag.bitIndex];
        }

        /// <summary>
        /// A tag set in tagSet beyond this array counts as missing. An empty tagSet gives true.
        /// </summary>
        public bool HasAll(TagSet tagSet)
        {
            for (int i = 0; i < tagSet.bits.Count; i++)
            {
                if (tagSet.bits[i])
                {
                    if (i >= this.bits.Count)
                    {
                        return false;
                    }

                    if (!this.bits[i])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// An empty tagSet gives false.
        /// </summary>
        public bool HasAny(TagSet tagSet)
        {
            for (int i = 0; i < tagSet.bits.Count; i++)
            {
                if (tagSet.bits[i])
                {
                    if (i < this.bits.Count)
                    {
                        if (this.bits[i])
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Names come out in bit-index order, which is registration order, separated by commas.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            int c = 0;
            for (int i = 0; i < this.bits.Count; i++)
            {
                if (this.bits[i])
                {
                    if (c > 0)
                    {
                        sb.Append(", ");
                    }
                    sb.Append(Manager.tagNames[i]);
                    ++c;
                }
            }
            return sb.ToString();
        }
    }

    // adds Tag and TagSet BxcDocProvider
    public static class TagsParser
    {
        /// <summary>
        /// existing is ignored. An unseen string is registered as a new global tag.
        /// </summary>
        public static object TagFromDoc(object existing, DocNode doc)
        {
            // doc is `string`
            return Tag.Create(doc.StringValue);
        }

        /// <summary>
        /// Always returns a fresh TagSet and ignores existing. Repeated entries are stored once.
        /// </summary>
        public static object TagSetFromDoc(object existing, DocNode doc)
        {
            // doc is `string[]`
            var t = new TagSet();

            for (int i = 0; i < doc.Count; i++)
            {
                t.Add(Tag.Create(doc[i].StringValue));
            }

            return t;
        }
    }

    /// <summary>
    /// Indices are handed out from 0 upward and never reused. tagNames[i] always holds the name of
    /// index i, and tagNames.Count equals nextTagBitIndex.
    /// </summary>
    internal static class Manager
    {
        internal static int nextTagBitIndex = 0;
        internal static Dictionary<string, int> tagNameBitIndexMap = new Dictionary<string, int>();
        internal static List<string> tagNames = new List<string>();

        public static Tag GetFromString(string tagName)
        {
            // first see if anyone already registered it
            int bitIndex = 0;
            if (tagNameBitIndexMap.TryGetValue(tagName, out bitIndex))
            {
                // already registered
                return Tag.Create(bitIndex);
            }

            // register it
            bitIndex = nextTagBitIndex;
            nextTagBitIndex += 1;

            // The map and the list are updated together to keep tagNames[bitIndex] equal to
            // tagName.
            tagNameBitIndexMap[tagName] = bitIndex;
            tagNames.Add(tagName);

            return Tag.Create(bitIndex);
        }
    }
}
