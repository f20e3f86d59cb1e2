/// <summary>
/// The "difficulty" config document. The game reads none of its fields yet, so the document's
/// keys are skipped.
/// </summary>
public class DifficultyConfig
{
}
