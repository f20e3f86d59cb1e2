/// <summary>
/// The recipe names of the map markers an ASCII map may hold (outside, inside, wall, origin and
/// player start). They begin with '_' so that spawning skips them.
/// </summary>
public static class MapAsset
{
    public const string ExteriorName = "_exterior_";
    public const string InteriorName = "_interior_";
    public const string WallName = "_wall_";
    public const string OriginName = "_origin_";
    public const string StartName = "_start_";
}
