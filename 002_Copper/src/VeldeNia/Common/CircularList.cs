/*
 * Backs fixed-size history windows with a ring of slots. head marks the oldest entry, and every
 * logical index is offset from head modulo the capacity, so Add, the indexer, Dequeue and
 * enumeration all share one mapping. Besides Clear and overwriting a live slot through the
 * indexer, the contents change only by appending at the newest end or dequeuing at the oldest.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace VeldeNia.Common
{
    /// <summary>
    /// A ring buffer of fixed capacity. Index 0 is the oldest entry and Count - 1 the newest; once
    /// full, Add overwrites the oldest entry. Only its end may change: inserting or removing inside
    /// it is not supported.
    /// </summary>
    public class CircularList<T> : IList<T>
    {
        /// <summary>
        /// Its length is the capacity and never changes; head and count together say which slots
        /// are live.
        /// </summary>
        readonly T[] items;
        int head;
        int count;

        public CircularList(int capacity)
        {
            items = new T[capacity];
        }

        public int Count { get { return count; } }

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                // For example, with capacity 4 and head 3, index 0 is slot 3 and index 1 wraps to
                // slot 0.
                return items[(head + index) % items.Length];
            }
            set
            {
                CheckIndex(index);
                items[(head + index) % items.Length] = value;
            }
        }

        public void Add(T item)
        {
            // A zero-capacity list drops every item, which also keeps the modulo below from
            // dividing by zero.
            if (items.Length == 0)
                return;
            if (count < items.Length)
            {
                items[(head + count) % items.Length] = item;
                count++;
            }
            else
            {
                // When full, the slot at head holds the oldest entry. Writing the new item there
                // and moving head one on makes it the newest, while count stays at capacity.
                items[head] = item;
                head = (head + 1) % items.Length;
            }
        }

        /// <summary>
        /// Removes and returns the oldest entry; throws when empty.
        /// </summary>
        public T Dequeue()
        {
            if (count == 0)
                throw new InvalidOperationException("CircularList is empty");
            T item = items[head];
            // Clearing the slot lets a removed reference be garbage collected instead of lingering
            // in the array.
            items[head] = default(T);
            head = (head + 1) % items.Length;
            count--;
            return item;
        }

        public void Clear()
        {
            Array.Clear(items, 0, items.Length);
            head = 0;
            count = 0;
        }

        /// <summary>
        /// Oldest to newest.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < count; i++)
                yield return items[(head + i) % items.Length];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public bool IsReadOnly { get { return false; } }

        public int IndexOf(T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < count; i++)
                if (comparer.Equals(this[i], item))
                    return i;
            return -1;
        }

        public bool Contains(T item) { return IndexOf(item) >= 0; }

        public void CopyTo(T[] array, int arrayIndex)
        {
            for (int i = 0; i < count; i++)
                array[arrayIndex + i] = this[i];
        }

        public void Insert(int index, T item) { throw new NotSupportedException(); }
        public void RemoveAt(int index) { throw new NotSupportedException(); }
        public bool Remove(T item) { throw new NotSupportedException(); }

        void CheckIndex(int index)
        {
            if (index < 0 || index >= count)
                throw new ArgumentOutOfRangeException("index", index, "CircularList holds " + count);
        }
    }
}
