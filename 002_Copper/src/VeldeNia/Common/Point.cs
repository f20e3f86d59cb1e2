using System;
using UnityEngine;

namespace VeldeNia.Common
{
    /// <summary>
    /// An integer grid coordinate with value equality, for grid cells and cell offsets.
    /// </summary>
    [Serializable]
    public struct Point : IEquatable<Point>
    {
        public int x;
        public int y;

        public static readonly Point zero = new Point(0, 0);
        public static readonly Point one = new Point(1, 1);
        /// <summary>
        /// (-1, -1), the "no cell" answer.
        /// </summary>
        public static readonly Point negative = new Point(-1, -1);

        /// <summary>
        /// Offsets to the four edge neighbours: right, up, left, down.
        /// </summary>
        public static readonly Point[] Neighbor4 = { new Point(1, 0), new Point(0, 1), new Point(-1, 0), new Point(0, -1) };

        public Point(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// (v, v).
        /// </summary>
        public Point(int v)
        {
            x = v;
            y = v;
        }

        public int SqrMagnitude { get { return x * x + y * y; } }

        /// <summary>
        /// Steps along the grid axes: |x| + |y|.
        /// </summary>
        public int Manhattan { get { return Math.Abs(x) + Math.Abs(y); } }

        public Vector3 ToVector3()
        {
            return new Vector3(x, y, 0f);
        }

        public static Point operator +(Point a, Point b) { return new Point(a.x + b.x, a.y + b.y); }
        public static Point operator -(Point a, Point b) { return new Point(a.x - b.x, a.y - b.y); }
        public static Point operator -(Point a) { return new Point(-a.x, -a.y); }
        public static Point operator *(Point a, int k) { return new Point(a.x * k, a.y * k); }
        /// <summary>
        /// Integer division per axis, rounding towards zero.
        /// </summary>
        public static Point operator /(Point a, int k) { return new Point(a.x / k, a.y / k); }
        public static bool operator ==(Point a, Point b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Point a, Point b) { return a.x != b.x || a.y != b.y; }

        public bool Equals(Point other)
        {
            return x == other.x && y == other.y;
        }

        public override bool Equals(object obj)
        {
            return obj is Point && Equals((Point)obj);
        }

        public override int GetHashCode()
        {
            return (x * 73856093) ^ (y * 19349663);
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ")";
        }
    }
}
