/// <summary>
/// Four notify kinds numbered 0 to 3; the default zero value is New.
/// </summary>
public enum QuestNotifyType
{
    New,
    Completed,
    Failed,
    Cancelled
}
