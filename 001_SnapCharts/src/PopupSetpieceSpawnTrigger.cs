/// <summary>
/// Four spawn triggers numbered 0 to 3; the default zero value is Startup.
/// </summary>
public enum PopupSetpieceSpawnTrigger
{
    Startup,
    Event,
    SetpieceBossDeath,
    Interval
}
