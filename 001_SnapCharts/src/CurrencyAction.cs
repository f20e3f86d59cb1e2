/*
 * Implements the item-action interface for a currency grant, with fixed answers for energy cost,
 * shield reaction and cooldown sync, and an action ID built on demand. The grant is applied in two
 * places that don't call each other: Consume adds to the given player's data, logs the new total
 * and refreshes that peer's score, while Perform adds to the local record and broadcasts a message
 * for listeners.
 */
using System;
using DarkConfig;
using Rewired;
using VeldeNia.Common;

/// <summary>
/// Grants inc_amount of a currency: the server adds it to the player's (Consume) and tells the
/// client; performed on the client, the player's own plane shows it at once. Consumption is always
/// allowed.
/// </summary>
public class CurrencyAction : IActionableConfig
{
    public string currency_id = null;
    public int inc_amount = 0;
    
    private string name = null;


    public float EnergyCost => 0;
    public ShieldReaction ReactToShield => ShieldReaction.Perform;
    public bool IsCooldownSyncd => false;
    public string CooldownSyncTarget => null;
    
    /// <summary>
    /// Only the first call sets the name; later calls keep it whatever their arguments. For example
    /// ("crate", 2) gives "crate_currency_2".
    /// </summary>
    public void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if(String.IsNullOrEmpty(name))
        {
            name = String.Format("{0}_currency_{1}", baseName, uniqueIndex);
        }
    }
    public string PhantasmName => "currency";
    public string ActionID => name;
    public bool OnlyTriggersOnPress => false;
    
    /// <summary>
    /// Both lookups end silently on a miss, so the callback runs only when class and variant are
    /// both found.
    /// </summary>
    private void FindVariant(PlaneRecord plane, Action<VariantConfig> callback)
    {
        var playerClassConfig = SBConfig.Instance.GetPlayerClassConfig(plane.planeClass);
        if (playerClassConfig == null)
        {
            return;
        }
        var overrideVariant = playerClassConfig.GetVariantById(plane.planeVariant);
        if (overrideVariant == null)
        {
            return;
        }
        callback(overrideVariant);
    }

    /// <summary>
    /// Nothing happens unless the helper yields a record; then the amount is added and
    /// "update_currency" is broadcast.
    /// </summary>
    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
        var record = IActionableConfigHelpers.GetLocalPlayerRecordOf(actor);
        if (record != null)
        {
            record.playerData.IncCurrency(currency_id, inc_amount);
            Messenger.Broadcast("update_currency");
        }
    }

    /// <summary>
    /// Neither playerRecord nor its playerData is checked for null here. The total is read back
    /// after the add, so the log shows the new value.
    /// </summary>
    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
        playerRecord.playerData.IncCurrency(currency_id, inc_amount);
        Jot.Out("Currency", currency_id, inc_amount, "for", playerRecord.playerData.playerName, "now", playerRecord.playerData.GetCurrency(currency_id));
        gameServer.updatePlayerScore(playerRecord.peerId, false, false, true);
    }
    /// <summary>
    /// No balance or amount check is made; the error stays null.
    /// </summary>
    public bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        error = null;
        return true;
    }

    public bool IsLockingSlotUntilRelease()
    {
        return false;
    }
    
    public override string ToString()
    {
        return string.Format("Currency currency_id={0} inc_amount={1}", currency_id, inc_amount);
    }
}
