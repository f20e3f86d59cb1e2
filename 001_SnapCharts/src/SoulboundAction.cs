using Rewired;
using UnityEngine;

/// <summary>
/// Binds or unbinds an item according to state; consumption is always allowed and Perform and
/// Consume do nothing here.
/// </summary>
public class SoulboundAction : IActionableConfig
{

    public bool state = false; // shall consuming the item bound it or remove the binding?
    
    private string name = null;


    public float EnergyCost => 0;
    public ShieldReaction ReactToShield => ShieldReaction.Perform;
    public bool OnlyTriggersOnPress => false;
    public bool IsCooldownSyncd => false;
    public string PhantasmName => "soulbound";
    public string CooldownSyncTarget => null;
    
    public void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if (string.IsNullOrEmpty(name))
        {
            // For example base "scroll" and index 3 give "scroll_soulbound_3".
            name = string.Format("{0}_soulbound_{1}", baseName, uniqueIndex);
        }
    }
    public string ActionID => name;

    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
    }

    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
    }

    public bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        error = null;
        return true;
    }
    public bool IsLockingSlotUntilRelease()
    {
        return false;
    }
    /// <summary>
    /// Shows whether the item binds or unbinds.
    /// </summary>
    public override string ToString()
    {
        return string.Format("Soulbound state={0}", state);
    }
}
