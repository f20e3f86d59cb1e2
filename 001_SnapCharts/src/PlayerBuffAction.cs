using Rewired;
using UnityEngine;

/// <summary>
/// Grants the buff named by id: the server gives it to the player (Consume), and the client hears
/// of it from there, so performing it adds nothing. Consumption is always allowed.
/// </summary>
public class PlayerBuffAction : IActionableConfig
{
    public string id = null; // buff identifier

    private string name = null;
    

    public float EnergyCost => 0;
    public ShieldReaction ReactToShield => ShieldReaction.Perform;
    public bool OnlyTriggersOnPress => false;
    public bool IsCooldownSyncd => false;
    public string CooldownSyncTarget => null;

    public void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if (string.IsNullOrEmpty(name))
        {
            // For example base "elixir" and index 1 give "elixir_playerbuff_1".
            name = string.Format("{0}_playerbuff_{1}", baseName, uniqueIndex);
        }
    }
    public string PhantasmName => "playerbuff";
    public string ActionID => name;

    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
    }

    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
        gameServer.GivePlayerBuff(playerRecord, id);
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
    /// The buff id is the only configured value.
    /// </summary>
    public override string ToString()
    {
        return string.Format("Player buff id={0}", id);
    }
}
