/// <summary>
/// Three image sizing modes; the default zero value is Stretch, and Fit is 2.
/// </summary>
public enum ConversationContentBackgroundImageSize
{
    Stretch,
    Envelope,
    Fit,
}
