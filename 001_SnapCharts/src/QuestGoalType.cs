/// <summary>
/// Six goal types numbered 0 to 5; the default zero value is Collect.
/// </summary>
public enum QuestGoalType
{
    Collect,
    Kill,
    PilotLevel,
    PlaneLevel,
    Encounter,
    QuestComplete
}
