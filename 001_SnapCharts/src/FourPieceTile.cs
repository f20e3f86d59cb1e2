/// <summary>
/// Five tile pieces numbered 0 to 4; the default zero value is Inside.
/// </summary>
public enum FourPieceTile
{
    Inside,
    Outside,
    SideA,
    SideB,
    Center
}
