/// <summary>
/// Four button states numbered 0 to 3; the default zero value is Normal.
/// </summary>
public enum QuestButtonState
{
    Normal,
    Acquired,
    Complete,
    Disabled
}
