/// <summary>
/// Eight map transforms numbered 0 to 7; Identity is the default zero value.
/// </summary>
public enum MapTransform
{
    Identity,
    RotateLeft,
    RotateRight,
    RotateFull180,
    FlipHorizontal,
    FlipVertical,
    FlipAroundForwardSlash,
    FlipAroundBackSlash
}
