namespace VeldeNia.Common
{
    public static class Neighbours2D
    {
        /// <summary>
        /// Offsets to the eight cells around a cell: the four edge neighbours of Point.Neighbor4,
        /// then the four corners.
        /// </summary>
        public static readonly Point[] Eight =
        {
            new Point(1, 0), new Point(0, 1), new Point(-1, 0), new Point(0, -1),
            new Point(1, 1), new Point(-1, 1), new Point(-1, -1), new Point(1, -1),
        };
    }
}
