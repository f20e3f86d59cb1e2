/// <summary>
/// How much a line matters, for Jot.Out(LogVerbosity, string): Low is debug detail, High a warning.
/// Global, as DarkConfig's BinarySerializer names it without a namespace.
/// </summary>
public enum LogVerbosity
{
    Low,
    Medium,
    High,
}
