/// <summary>
/// Four positions; the Flipped members follow Left and Right at 2 and 3.
/// </summary>
public enum ConversationContentCharacterPosition
{
    Left,
    Right,
    LeftFlipped,
    RightFlipped
}
