/// <summary>
/// Five input map states numbered 0 to 4; the default zero value is Plane.
/// </summary>
internal enum InputMap
{
    Plane,
    ChatAndPlane,
    Menu,
    Chilling,
    ChillingAndPlane
}
