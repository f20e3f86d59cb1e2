// Stand-in for Smooth.Foundations' tuples (Smooth.Algebraics): value tuples with equality by their items.
using System;
using System.Collections.Generic;

namespace Smooth.Algebraics
{
    public static class Tuple
    {
        public static Tuple<T1, T2> Create<T1, T2>(T1 t1, T2 t2) { return new Tuple<T1, T2>(t1, t2); }
        public static Tuple<T1, T2, T3> Create<T1, T2, T3>(T1 t1, T2 t2, T3 t3) { return new Tuple<T1, T2, T3>(t1, t2, t3); }
        public static Tuple<T1, T2, T3, T4, T5, T6, T7> Create<T1, T2, T3, T4, T5, T6, T7>(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6, T7 t7)
        {
            return new Tuple<T1, T2, T3, T4, T5, T6, T7>(t1, t2, t3, t4, t5, t6, t7);
        }

        internal static bool Same<T>(T x, T y) { return EqualityComparer<T>.Default.Equals(x, y); }
        internal static int Hash<T>(int hash, T item) { return hash * 31 + EqualityComparer<T>.Default.GetHashCode(item); }
    }

    [Serializable]
    public struct Tuple<T1, T2> : IEquatable<Tuple<T1, T2>>
    {
        public readonly T1 Item1;
        public readonly T2 Item2;

        public Tuple(T1 Item1, T2 Item2) { this.Item1 = Item1; this.Item2 = Item2; }

        public override bool Equals(object o) { return o is Tuple<T1, T2> && Equals((Tuple<T1, T2>)o); }
        public bool Equals(Tuple<T1, T2> t) { return Tuple.Same(Item1, t.Item1) && Tuple.Same(Item2, t.Item2); }
        public override int GetHashCode() { return Tuple.Hash(Tuple.Hash(17, Item1), Item2); }
        public static bool operator ==(Tuple<T1, T2> lhs, Tuple<T1, T2> rhs) { return lhs.Equals(rhs); }
        public static bool operator !=(Tuple<T1, T2> lhs, Tuple<T1, T2> rhs) { return !lhs.Equals(rhs); }
        public override string ToString() { return "(" + Item1 + ", " + Item2 + ")"; }
    }

    [Serializable]
    public struct Tuple<T1, T2, T3> : IEquatable<Tuple<T1, T2, T3>>
    {
        public readonly T1 Item1;
        public readonly T2 Item2;
        public readonly T3 Item3;

        public Tuple(T1 Item1, T2 Item2, T3 Item3) { this.Item1 = Item1; this.Item2 = Item2; this.Item3 = Item3; }

        public override bool Equals(object o) { return o is Tuple<T1, T2, T3> && Equals((Tuple<T1, T2, T3>)o); }
        public bool Equals(Tuple<T1, T2, T3> t) { return Tuple.Same(Item1, t.Item1) && Tuple.Same(Item2, t.Item2) && Tuple.Same(Item3, t.Item3); }
        public override int GetHashCode() { return Tuple.Hash(Tuple.Hash(Tuple.Hash(17, Item1), Item2), Item3); }
        public static bool operator ==(Tuple<T1, T2, T3> lhs, Tuple<T1, T2, T3> rhs) { return lhs.Equals(rhs); }
        public static bool operator !=(Tuple<T1, T2, T3> lhs, Tuple<T1, T2, T3> rhs) { return !lhs.Equals(rhs); }
        public override string ToString() { return "(" + Item1 + ", " + Item2 + ", " + Item3 + ")"; }
    }

    [Serializable]
    public struct Tuple<T1, T2, T3, T4, T5, T6, T7> : IEquatable<Tuple<T1, T2, T3, T4, T5, T6, T7>>
    {
        public readonly T1 Item1;
        public readonly T2 Item2;
        public readonly T3 Item3;
        public readonly T4 Item4;
        public readonly T5 Item5;
        public readonly T6 Item6;
        public readonly T7 Item7;

        public Tuple(T1 Item1, T2 Item2, T3 Item3, T4 Item4, T5 Item5, T6 Item6, T7 Item7)
        {
            this.Item1 = Item1; this.Item2 = Item2; this.Item3 = Item3; this.Item4 = Item4;
            this.Item5 = Item5; this.Item6 = Item6; this.Item7 = Item7;
        }

        public override bool Equals(object o) { return o is Tuple<T1, T2, T3, T4, T5, T6, T7> && Equals((Tuple<T1, T2, T3, T4, T5, T6, T7>)o); }
        public bool Equals(Tuple<T1, T2, T3, T4, T5, T6, T7> t)
        {
            return Tuple.Same(Item1, t.Item1) && Tuple.Same(Item2, t.Item2) && Tuple.Same(Item3, t.Item3) && Tuple.Same(Item4, t.Item4)
                && Tuple.Same(Item5, t.Item5) && Tuple.Same(Item6, t.Item6) && Tuple.Same(Item7, t.Item7);
        }
        public override int GetHashCode()
        {
            int h = Tuple.Hash(Tuple.Hash(Tuple.Hash(17, Item1), Item2), Item3);
            return Tuple.Hash(Tuple.Hash(Tuple.Hash(Tuple.Hash(h, Item4), Item5), Item6), Item7);
        }
        public static bool operator ==(Tuple<T1, T2, T3, T4, T5, T6, T7> lhs, Tuple<T1, T2, T3, T4, T5, T6, T7> rhs) { return lhs.Equals(rhs); }
        public static bool operator !=(Tuple<T1, T2, T3, T4, T5, T6, T7> lhs, Tuple<T1, T2, T3, T4, T5, T6, T7> rhs) { return !lhs.Equals(rhs); }
        public override string ToString() { return "(" + Item1 + ", " + Item2 + ", " + Item3 + ", " + Item4 + ", " + Item5 + ", " + Item6 + ", " + Item7 + ")"; }
    }
}
