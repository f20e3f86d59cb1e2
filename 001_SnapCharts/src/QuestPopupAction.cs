/// <summary>
/// None is last at 3, so default zero is Active.
/// </summary>
public enum QuestPopupAction
{
    Active,
    Accept,
    Return,
    None
}
