/// <summary>
/// Three environments numbered 0 to 2; the default zero value is Any.
/// </summary>
public enum QuestAllowedEnvironment
{
    Any,
    TestOnly,
    TestOrBeta,
}
