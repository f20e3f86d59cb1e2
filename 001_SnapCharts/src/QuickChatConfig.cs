/// <summary>
/// A quick chat message or emote, keyed by its id in the "quick_chat" config document.
/// </summary>
public class QuickChatConfig : NetIdentifiedConfig
{
    [ConfigIgnore]
    public string id;

    /// <summary>Text keys: with a description, without one, and for a final boss landmark.</summary>
    public string text_key;
    public string text_key_empty;
    public string text_key_finalboss;

    /// <summary>The unlock the player needs; empty means everyone has it.</summary>
    public string unlock_item_id;
    public bool hidden;
    public int analytics_id;

    public bool isInChat;
    public float duration;
    /// <summary>A speech bubble prefab of the pool; empty keeps the default bubble.</summary>
    public string prefabName;
    public bool isInUILayer;

    /// <summary>Names the nearest landmark of at least landmarkMinTier within landmarkRange.</summary>
    public bool doesIncludeLandmark;
    public float landmarkRange;
    public int landmarkMinTier;

    public override string humanReadableID
    {
        get { return id; }
        set { id = value; }
    }
}
