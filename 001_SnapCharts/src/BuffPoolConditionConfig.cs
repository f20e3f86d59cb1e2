/*
 * A node in a condition tree for buff pool options. It holds level, plane class and quest tests
 * plus nested or, not and and lists. FromDoc fills it from config, and BuffPoolOptionConfig
 * evaluates it.
 */
using DarkConfig;

public class BuffPoolConditionConfig
{
    public int? pilotLevelAboveOrEq;
    public string planeClass;
    public int? planeLevelAboveOrEq;
    public string quest;
    public BuffPoolConditionConfig[] or;
    public BuffPoolConditionConfig[] not;
    public BuffPoolConditionConfig[] and;

    public static BuffPoolConditionConfig FromDoc(BuffPoolConditionConfig existing, DocNode doc)
    {
        if(existing == null)
        {
            existing = new BuffPoolConditionConfig();
        }

        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        return existing;
    }
}
