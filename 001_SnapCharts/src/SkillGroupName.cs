/// <summary>
/// Holds one public name string and has no behavior of its own.
/// </summary>
public class SkillGroupName
{
	public string name;
}
