using Rewired;
using VeldeNia.Common;
using UnityEngine;

/// <summary>
/// Unlocks item_id for the player: the server gives the account the unlock (Consume) and tells
/// the client; performed on the client, the player's own plane has it at once. The text field is
/// not read in this class.
/// </summary>
public class UnlockAction : IActionableConfig
{
    public string item_id = null; // Unlocks the following item id.
    public string text = null;

    private string name = null;


    public float EnergyCost => 0;
    public ShieldReaction ReactToShield => ShieldReaction.Perform;
    public bool OnlyTriggersOnPress => false;
    public bool IsCooldownSyncd => false;
    public string PhantasmName => "unlock";
    public string CooldownSyncTarget => null;

    /// <summary>
    /// The ID is built once and kept for later calls.
    /// </summary>
    public void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if (string.IsNullOrEmpty(name))
        {
            name = string.Format("{0}_unlock_{1}", baseName, uniqueIndex);
        }
    }
    public string ActionID => name;
    
    public bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        // Refused only when the unlock list is known to contain item_id; missing player data lets
        // consumption through.
        if (playerRecord != null && playerRecord.playerData != null &&
            playerRecord.playerData.unlocks != null && playerRecord.playerData.unlocks.Contains(item_id))
        {
            error = "consumable_item_error_already_unlocked";
            return false;
        }
        error = null;
        return true;
    }

    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
        var record = IActionableConfigHelpers.GetLocalPlayerRecordOf(actor);
        if (record != null && !record.playerData.unlocks.Contains(item_id))
        {
            record.playerData.unlocks.Add(item_id);
        }
    }

    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
        gameServer.UnlockItemId(playerRecord, playerRecord.peerId, item_id);
    }
    public bool IsLockingSlotUntilRelease()
    {
        return false;
    }
    public override string ToString()
    {
        return string.Format("Unlock item_id={0}", item_id);
    }
}
