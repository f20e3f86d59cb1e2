// Stand-in for the global LogVerbosity enum of the project's DarkConfig fork.
public enum LogVerbosity
{
    Low, Medium, High
}
