/// <summary>
/// Two members; the default zero value is Replace, and Append is 1.
/// </summary>
public enum ActionCombo
{
    Replace,
    Append
}
