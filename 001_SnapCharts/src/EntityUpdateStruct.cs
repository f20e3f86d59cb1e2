/// <summary>
/// One unit's entry in a batch of state updates: its short id, the changed fields, and a time
/// that replaces the batch's time when it is not zero.
/// </summary>
public struct EntityUpdateStruct
{
    public uint shortId;
    public FieldUpdate fields;
    public float timeOverride;
}
