/// <summary>
/// None is 3, so default zero is Active; Set offers to make the quest the active one.
/// </summary>
public enum QuestPopupAction
{
    Active,
    Accept,
    Return,
    None,
    Set
}
