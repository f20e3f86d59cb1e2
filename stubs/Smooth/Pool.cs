// Stand-in for Smooth.Foundations' object pool (Smooth.Pools.Pool<T>): Borrow hands out a kept instance or a new
// one; Release resets the instance and keeps it for the next Borrow.
using System;
using System.Collections.Generic;

namespace Smooth.Pools
{
    public class Pool<T>
    {
        readonly Stack<T> values = new Stack<T>();
        readonly Func<T> create;
        readonly Action<T> reset;

        public Pool(Func<T> create, Action<T> reset)
        {
            this.create = create;
            this.reset = reset;
        }

        public T Borrow()
        {
            lock (values)
            {
                if (values.Count > 0) return values.Pop();
            }
            return create();
        }

        public void Release(T value)
        {
            reset(value);
            lock (values) values.Push(value);
        }
    }
}
