// Stand-in for DarkConfig's DocNodeType (the project's fork names each kind twice or three times).
namespace DarkConfig
{
    /// <summary>The kind of a DocNode; BinarySerializer writes it as one byte.</summary>
    public enum DocNodeType
    {
        Error = 0,
        Dictionary = 1, Object = 1,
        List = 2, Array = 2,
        Scalar = 3, Value = 3, String = 3,
    }
}
