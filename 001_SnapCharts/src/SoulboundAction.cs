using Rewired;
using UnityEngine;

/// <summary>
/// Binds or unbinds the item it comes with according to state: the server sets it (Consume) and
/// tells the client of the item; performing it, with no item, does nothing. Consumption is always
/// allowed.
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
        if (item == null)
        {
            return;
        }
        item.soulboundInstance = state;
        if (planeRecord != null && planeRecord.stdInv.IsItemInInventory(item))
        {
            gameServer.LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdateInventoryItem(planeRecord.characterId, item));
        }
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
