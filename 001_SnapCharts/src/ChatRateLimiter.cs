using Copper;

/// <summary>
/// Limits how fast one player may chat: a short burst passes, then messages at the given rate per
/// second. Typed text and quick chats count alike; an empty message (no text, no quick chat) is
/// not a message and is never limited. Time advances through Update.
/// </summary>
public class ChatRateLimiter
{
    /// <summary>How many messages may go out at once before the rate applies.</summary>
    const float BURST = 3f;

    readonly LeakyBucket bucket;
    double time;

    public ChatRateLimiter(float messagesPerSecond)
    {
        bucket = new LeakyBucket(BURST, messagesPerSecond);
    }

    /// <summary>
    /// True when the message must not go out now; otherwise the message is counted.
    /// </summary>
    public bool IsRateLimited(string text, string quickChatKey)
    {
        if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(quickChatKey))
        {
            return false;
        }
        return !bucket.TryAdd(time);
    }

    public void Update(float deltaTime)
    {
        time += deltaTime;
    }
}
