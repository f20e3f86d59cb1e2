/*
 * A consumable that restores health and/or energy, and all of its work happens in Perform on the
 * client. After checking the actor and GameClient, each positive amount goes to the client's
 * matching pickup routine, and a client event is fired at the actor's position.
 * IsPossibleToConsume allows use only when the plane is below full in a resource this action
 * restores; Consume is empty.
 */
using Rewired;
using VeldeNia.Common;
using UnityEngine;

public class HealthEnergyAction : IActionableConfig
{
    public int health = 0;
    public int energy = 0;

    private string name = null;


    public float EnergyCost => 0;
    public ShieldReaction ReactToShield => ShieldReaction.Perform;
    public bool IsCooldownSyncd => false;
    public string CooldownSyncTarget => null;
    public string PhantasmName => "healthenergy";
    public bool OnlyTriggersOnPress => false;
    
    public void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        if(string.IsNullOrEmpty(name))
        {
            name = string.Format("{0}_healthenergy_{1}", baseName, uniqueIndex);
        }
    }
    public string ActionID => name;

    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
        if(actor == null)
        {
            Jot.Error("You can not run a health/energy action on a null actor");
            return;
        }
        if (GameClient.Instance == null)
        {
            Jot.Error("You can not run a health/energy action on a null client");
            return;
        }
        
        Vector3 playerPos = actor.transform.position;
        // Amounts of zero or less are skipped entirely, so neither the pickup nor its event runs.
        if (health > 0)
        {
            GameClient.Instance.pickupHealth(actor.gameObject, health, playerPos, false);
            GameClient.Instance.TriggerClientEvent("pickup_health", playerPos, actor.shortId);
        }
        if (energy > 0)
        {
            GameClient.Instance.pickupEnergy(actor.gameObject, energy, playerPos);
            GameClient.Instance.TriggerClientEvent("pickup_energy", playerPos, actor.shortId);
        }
    }
    
    public bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        error = null;

        // Checked first so that the health and energy reads below have a unit.
        if (us == null || planeRecord == null)
        {
            error = "consumable_item_error_no_plane";
            return false;
        }
        
        // Full is compared against 1.0, so the getters are read as fractions. Example: health 50
        // and energy 0 on a plane at health 1.0 and energy 0.4 adds nothing, because health is
        // full and this action gives no energy; the "no effect" error follows.
        var needsHealth = us.getHealth() < 1.0f;
        var needsEnergy = us.getEnergy() < 1.0f;
        var addsHealth = health > 0 && needsHealth;
        var addsEnergy = energy > 0 && needsEnergy;
        
        if (addsHealth || addsEnergy)
        {
            return true;
        }
       
        error = "consumable_item_error_no_effect";
        return false;
        
    }

    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
        
    }

    public bool IsLockingSlotUntilRelease()
    {
        return false;
    }
    public override string ToString()
    {
        return string.Format("HealthEnergy health={0} energy={1}", health, energy);
    }
}
