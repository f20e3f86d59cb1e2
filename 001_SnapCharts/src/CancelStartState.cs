/// <summary>
/// Two states; Cancelled is 0, so a default value reads Cancelled.
/// </summary>
public enum CancelStartState
{
    Cancelled,
    Cancellable,
}
