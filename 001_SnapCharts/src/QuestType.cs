/// <summary>
/// Two quest types; Normal is 0, the default, and Crafting is 1.
/// </summary>
public enum QuestType
{
    Normal,
    Crafting
}
