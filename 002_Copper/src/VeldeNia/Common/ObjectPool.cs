using System;
using System.Collections.Generic;

namespace VeldeNia.Common
{
    /// <summary>
    /// Keeps objects handed back with Put and hands them out again from Get, so hot paths don't
    /// allocate. Objects are returned as they were put back: clearing them is the caller's job.
    /// </summary>
    public class ObjectPool<T>
    {
        readonly Stack<T> unused = new Stack<T>();
        readonly Func<T> factory;
        readonly int maxSize;

        /// <summary>
        /// factory makes a new object when the pool is empty; null uses T's parameterless
        /// constructor. maxSize caps how many unused objects are kept; -1 keeps them all.
        /// </summary>
        public ObjectPool(Func<T> factory, int maxSize = -1)
        {
            this.factory = factory;
            this.maxSize = maxSize;
        }

        public int CountUnused { get { return unused.Count; } }

        public T Get()
        {
            if (unused.Count > 0)
                return unused.Pop();
            return factory != null ? factory() : Activator.CreateInstance<T>();
        }

        /// <summary>
        /// Fills item from the pool only while item is still null; an item already set is kept.
        /// Returns whether item was filled.
        /// </summary>
        public bool TryToGet(ref T item)
        {
            if (item != null)
                return false;
            item = Get();
            return true;
        }

        /// <summary>
        /// Beyond maxSize the object is dropped.
        /// </summary>
        public void Put(T item)
        {
            if (maxSize >= 0 && unused.Count >= maxSize)
                return;
            unused.Push(item);
        }
    }
}
