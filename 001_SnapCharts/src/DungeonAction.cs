using Rewired;
using UnityEngine;

/// <summary>
/// A dungeon's key: the server opens a portal to a dungeon of that type where the player flies
/// (Consume); performing it does nothing. Consumption is always allowed.
/// </summary>
public class DungeonAction : IActionableConfig
{
    public string type = null;

    /// <summary>How long a key's portal stays open.</summary>
    const float PORTAL_SECONDS = 60f;

    private string name = null;

    
    public float EnergyCost => 0;
    public ShieldReaction ReactToShield => ShieldReaction.Perform;
    public bool OnlyTriggersOnPress => false;
    public bool IsCooldownSyncd => false;
    public string CooldownSyncTarget => null;
    
    public void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if(string.IsNullOrEmpty(name))
        {
            // For example base "key" and index 0 give "key_dungeon_0".
            name = string.Format("{0}_dungeon_{1}", baseName, uniqueIndex);
        }
    }
    public string PhantasmName => "dungeon";
    public string ActionID => name;

    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
    }

    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
        if (us != null)
        {
            // The portal opens where the plane is, to the server that the account service runs for
            // the dungeon (none: it stays shut), for as long as its countdown runs.
            Vector3 position = us.transform.position;
            gameServer.FindServer(type, ServerRole.Dungeon, host =>
            {
                float now = gameServer.EntHand.GetServerGameTime();
                gameServer.SpawnPortal(position, host, true, type, now, now + PORTAL_SECONDS);
            });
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
    /// Only the type field is shown, which is the sole configured value.
    /// </summary>
    public override string ToString()
    {
        return string.Format("Dungeon type={0}", type);
    }
}
