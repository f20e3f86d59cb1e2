/// <summary>
/// Four behaviours numbered 0 to 3; the default zero value is deactivateAfterDelay.
/// </summary>
public enum DeactivationBehaviourEnum
{
    deactivateAfterDelay,
    despawn,
    never,
    ai_delayed
}
