/// <summary>
/// Three publish weights numbered 0 to 2; the default zero value is Exact.
/// </summary>
public enum PublishWeight
{
    Exact,
    Vague,
    Hidden,
}
