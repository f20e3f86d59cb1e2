/// <summary>
/// Int-backed and starting at Backend = 1, so zero names no member; CharacterItem is 8.
/// </summary>
public enum GeneralIDType : int
{
    Backend = 1,
    User,
    Capability,
    Session,
    Gameserver,
    Proc,
    Character,
    CharacterItem
}
