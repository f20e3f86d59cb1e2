/// <summary>
/// One language the game can show, as listed in the localization config document.
/// </summary>
public class Locale
{
    /// <summary>
    /// Names the locale's folder of text tables (Localization/id/...) and is what gets saved.
    /// </summary>
    public string id;

    /// <summary>
    /// Shown in the language dropdown, in the language itself.
    /// </summary>
    public string name;

    /// <summary>
    /// Scales how long a line of dialogue stays up per character; languages with denser
    /// characters use more than 1.
    /// </summary>
    public float timeFactorPerChar = 1f;

    public override string ToString()
    {
        return id;
    }
}
