/// <summary>
/// Five background kinds numbered 0 to 4; None is the default zero value.
/// </summary>
public enum ConversationContentBackgroundType
{
    None,
    Color,
    Image,
    Prefab,
    Complex
}
