/// <summary>
/// Four states numbered 0 to 3; None, the default, comes before the waiting and showing states.
/// </summary>
public enum DeathWrapupEnum
{
    None,
    WaitingForStats,
    ShowingStats,
    ShowingPilotSchool
}
