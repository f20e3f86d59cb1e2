/// <summary>
/// Buff dialogue: mandatory speech options, with time defaulting to -1 and delay to -1000.
/// </summary>
public class BuffDialogueConfig
{
    [DarkConfig.ConfigMandatory]
    public SpeechOption[] speechOptions;
    public float time = -1;
    public float delay = -1000;
}
