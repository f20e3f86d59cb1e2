/// <summary>
/// Keeps a player from flooding chat: each message spends a token, one token comes back every
/// secondsPerMessage (up to Burst), and sending the same message again is refused until a full
/// burst's worth of time has passed. Used for typed text and quick chats alike.
/// </summary>
public class ChatRateLimiter
{
    public const int Burst = 3;

    readonly float secondsPerMessage;
    float tokens = Burst;
    float secondsSinceLast = float.MaxValue;
    string lastText;
    string lastQuickChatKey;

    public ChatRateLimiter(float secondsPerMessage)
    {
        this.secondsPerMessage = secondsPerMessage;
    }

    /// <summary>
    /// False spends a token: the message may go out. True means it must be dropped.
    /// </summary>
    public bool IsRateLimited(string text, string quickChatKey)
    {
        if (tokens < 1f)
        {
            return true;
        }
        bool isRepeat = text == lastText && quickChatKey == lastQuickChatKey;
        if (isRepeat && secondsSinceLast < secondsPerMessage * Burst)
        {
            return true;
        }
        tokens -= 1f;
        secondsSinceLast = 0f;
        lastText = text;
        lastQuickChatKey = quickChatKey;
        return false;
    }

    public void Update(float deltaTime)
    {
        secondsSinceLast += deltaTime;
        tokens = System.Math.Min(Burst, tokens + deltaTime / secondsPerMessage);
    }
}
