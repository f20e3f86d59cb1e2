/// <summary>
/// What to do without asking at the start: log in, then pick this slot, plane and variant. Each
/// choice is cleared once it is used.
/// </summary>
public class QuickstartConfig
{
    public bool shouldLogin;
    public string slot;
    public string plane;
    public string variant;
}
