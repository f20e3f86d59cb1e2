/*
 * Both Consume and Perform go through Apply, which overwrites the percentage and the end time on a
 * PlayerData. The server side then sends both values to the owning peer in one reliable message,
 * and the client side broadcasts a local update message. IsPossibleToConsume rejects the item only
 * while a running boost has a higher percentage, so an equal or larger boost restarts the timer.
 */
using Rewired;
using VeldeNia.Common;
using UnityEngine;

/// <summary>
/// Raises plane XP gain by a percentage for a duration (seconds) from now, in place of a running
/// boost: the server sets it (Consume) and tells the client; performed on the client, the
/// player's own plane shows it at once. The XP awards apply it.
/// </summary>
public class PlaneXpBoostAction : IActionableConfig
{
    public int duration = 0;
    public int additionalPercentage = 0;

    private string name = null;
    

    public float EnergyCost => 0;
    public ShieldReaction ReactToShield => ShieldReaction.Perform;
    public bool OnlyTriggersOnPress => false;
    public bool IsCooldownSyncd => false;
    public string PhantasmName => "planexpboost";
    public string CooldownSyncTarget => null;
    
    public void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if (string.IsNullOrEmpty(name))
        {
            name = string.Format("{0}_planeXpBoost_{1}", baseName, uniqueIndex);
        }
    }
    public string ActionID => name;

    public bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        if (playerRecord == null || playerRecord.playerData == null)
        {
            error = "consumable_item_error_invalid_data";
            return false;
        }
        var playerData = playerRecord.playerData;
        
        var now = Utils.GetUnixTime();
        // A boost counts as running while its end time is at or after now and its percentage is
        // positive. Example: 50% running until now+100, then a 25% item is refused; a 50% item
        // with duration 30 is accepted and ends sooner, at now+30.
        var boostActive = playerData.planeXpAdditionalPercentageUntil >= now && playerData.planeXpAdditionalPercentage > 0;
        if (boostActive && additionalPercentage < playerData.planeXpAdditionalPercentage)
        {
            error = "consumable_item_error_no_effect";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Only when the helper yields a record is the boost set and "update_plane_xp_boost" broadcast.
    /// </summary>
    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
        var record = IActionableConfigHelpers.GetLocalPlayerRecordOf(actor);
        if (record != null)
        {
            Apply(record.playerData);
            Messenger.Broadcast("update_plane_xp_boost");
        }
    }

    /// <summary>
    /// playerRecord and its playerData are used without null checks here.
    /// </summary>
    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
        var playerData = playerRecord.playerData;
        Apply(playerData);
        gameServer.LocalPeer.SendToPeer(playerRecord.peerId, ChannelIndex.BaseReliable, GeneratedDispatcher.Pack_ClientUpdatePlayerDataPlaneXpBoost(
            playerData.planeXpAdditionalPercentage, playerData.planeXpAdditionalPercentageUntil));
    }

    /// <summary>
    /// The end time is reckoned from the Unix time of this call, not from any boost already
    /// running.
    /// </summary>
    private void Apply(PlayerData playerData)
    {
        playerData.planeXpAdditionalPercentage = additionalPercentage;
        playerData.planeXpAdditionalPercentageUntil = Utils.GetUnixTime() + duration;
    }
    public bool IsLockingSlotUntilRelease()
    {
        return false;
    }
    public override string ToString()
    {
        return string.Format("PlaneXpBoost perc={0} duration={1}", additionalPercentage, duration);
    }
}
