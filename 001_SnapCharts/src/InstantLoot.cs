/*
 * Loot fields: plane and pilot XP, unlocks, quests, a currency id and amount, a popup setpiece, a
 * conversation and a buff. GetReliableHash folds every field into one int. For each field it
 * multiplies the running hash by 397 and XORs in that field's hash, so field order changes the
 * result.
 */
using DarkConfig;

public class InstantLoot : ReliablyHashable
{
    public int planeXp;
    public int pilotXp;
    public string[] unlocks;
    public string[] quests;
    public string currency_id;
    public int currency_amount;
    public string popupSetpiece;
    public string conversation;
    public string buff;

    public int GetReliableHash()
    {
        int hash = 0;

        hash = (hash * 397) ^ planeXp.GetReliableHash();
        hash = (hash * 397) ^ pilotXp.GetReliableHash();
        hash = (hash * 397) ^ unlocks.GetReliableHash();
        hash = (hash * 397) ^ quests.GetReliableHash();
        hash = (hash * 397) ^ currency_id.GetReliableHash();
        hash = (hash * 397) ^ currency_amount.GetReliableHash();
        hash = (hash * 397) ^ popupSetpiece.GetReliableHash();
        hash = (hash * 397) ^ conversation.GetReliableHash();
        hash = (hash * 397) ^ buff.GetReliableHash();

        return hash;
    }
}
