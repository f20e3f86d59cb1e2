/*
 * A node in a condition tree for loot tables. It has the same tests as BuffPoolConditionConfig
 * plus a buff id with a minimum count, buffCount, which defaults to 1. LootTableDef evaluates it,
 * and FromDoc fills a given or new instance from config. GetReliableHash folds the nested lists
 * first and then the scalar fields, multiplying by 397 before each XOR.
 */
using DarkConfig;

public class LootCondition : ReliablyHashable
{
    public int? pilotLevelAboveOrEq;
    public string planeClass;
    public int? planeLevelAboveOrEq;
    public string quest;
    public string buff;
    public int buffCount = 1;
    public LootCondition[] or;
    public LootCondition[] not;
    public LootCondition[] and;

    public static LootCondition FromDoc(LootCondition existing, DocNode doc)
    {
        if(existing == null)
        {
            existing = new LootCondition();
        }

        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        return existing;
    }

    public int GetReliableHash()
    {
        int hash = 0;

        hash = (hash * 397) ^ or.GetReliableHash();
        hash = (hash * 397) ^ not.GetReliableHash();
        hash = (hash * 397) ^ and.GetReliableHash();
        hash = (hash * 397) ^ pilotLevelAboveOrEq.GetReliableHash();
        hash = (hash * 397) ^ planeClass.GetReliableHash();
        hash = (hash * 397) ^ planeLevelAboveOrEq.GetReliableHash();
        hash = (hash * 397) ^ quest.GetReliableHash();
        hash = (hash * 397) ^ buff.GetReliableHash();
        hash = (hash * 397) ^ buffCount.GetReliableHash();

        return hash;
    }
}
