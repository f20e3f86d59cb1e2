/// <summary>
/// Spawn entry data: a delay, an interval, a template name, tags, a number, a total and an optional
/// message.
/// </summary>
public class SpawnConfigEntry
{
    public float delayTime;
    public float interval;
    public string templateName;
    public string tags;
    public int number;
    public int total;
    public string message = null;
}
