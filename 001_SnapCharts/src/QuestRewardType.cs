/// <summary>
/// Six reward kinds numbered 0 to 5; the default zero value is Item.
/// </summary>
public enum QuestRewardType
{
    Item,
    PlaneXp,
    PilotXp,
    Unlock,
    Quest,
    Currency
}
