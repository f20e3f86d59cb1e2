using System.Collections.Generic;

namespace VeldeNia.Common
{
    /// <summary>
    /// Compares Points without boxing, for dictionaries keyed by Point.
    /// </summary>
    public class PointComparer : IEqualityComparer<Point>
    {
        public bool Equals(Point a, Point b)
        {
            return a.x == b.x && a.y == b.y;
        }

        public int GetHashCode(Point p)
        {
            return p.GetHashCode();
        }
    }
}
