/*
 * Config for a maneuver action: the movement, turning, damage and cooldown numbers that the unit's
 * doManeuver reads when the action performs. Only name and energy must be present in the doc;
 * every other field may be left out. Consuming it does nothing and is never possible, so it acts
 * only through Perform.
 */
using DarkConfig;
using UnityEngine;
using VeldeNia;

[ConfigAllowMissing]
public class ManeuverConfig : SyncableActionConfig, ICooldownConfig
{
    public string id;

    [ConfigMandatory]
    public string name;

    [ConfigMandatory]
    public float energy;

    public float energySustained;
    public float deceleration;
    public float acceleration;
    public float target1Speed;
    public float target2Speed;
    public float turnRate;
    public float turnAcceleration;
    public float turnAcceleration2;
    public float turnAcceleration2Threshold;
    public float numBullets;
    public float secondsToNeutralFromTurnRate2;
    public float turnRate2AsPercentOfMax;
    public float secondsToTurnRate1;
    public float secondsToTurnRate2;
    public float velocity2AsPercentOfMaxChange;
    public float secondsToVelocity1;
    public float secondsToVelocity2;
    public float secondsToNormalVelocityFromVelocity2;
    public float distance;
    public float scale;
    public float damageReduction;
    public float damage;
    public float duration;
    public float duration2;
    public float cooldown;
    public string cooldownClass;
    public int count;
    public float spreadX;
    public float spreadY;
    public bool reverseDoesntUseSuperspeed;
    public bool cooldownStartsOnRelease;
    public bool onlyTriggersOnPress;
    public bool doesNotSpamOnKeepingPressed;    // As opposed to a true toggle, which reverses back and forth quickly even without the button being released

    public override bool IsLockingSlotUntilRelease()
    {
        return doesNotSpamOnKeepingPressed;
    }

    public override bool OnlyTriggersOnPress
    {
        get { return onlyTriggersOnPress; }
    }

    /// <summary>
    /// Only the cooldown field is moddable; the base part is always 0.
    /// </summary>
    public float CooldownBase { get { return 0; } }
    public float CooldownModdable { get { return cooldown; } }
    public string CooldownClass { get { return cooldownClass; } }
    public override float EnergyCost { get { return energy; } }
    public override string PhantasmName { get { return "maneuver"; } }
    /// <summary>
    /// Maneuvers with positive damage react with PerformWithCancel; those with zero or negative
    /// damage are Skipped.
    /// </summary>
    public override ShieldReaction ReactToShield { get { return damage > 0f ? ShieldReaction.PerformWithCancel : ShieldReaction.Skipped; } }
    public override void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
        actor.doManeuver(this, trigger, targetShortId);
    }

    // Intentionally don't consume energy on maneurver consume
    public override void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
    }

    public override string ActionID
    {
        // Falls back to name when id is empty.
        get { return !string.IsNullOrEmpty(id) ? id : name; }
    }

    public override void EnsureHasActionID(string baseName, int uniqueIndex)
    {
        // Fills id only when it is empty, so an id given in the doc is kept; for example, base jet
        // with index 2 gives jet_man_2.
        if (string.IsNullOrEmpty(id))
		{
            id = baseName + "_man_" + uniqueIndex;
		}
    }

    public override bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        // Always refuses, with no error message.
        error = null;
        return false;
    }

    public override string ToString()
    {
        // For example, id jet_man_2 with name roll prints jet_man_2~roll; with no id the name
        // appears twice.
        return ActionID + "~" + name;
    }

    public static ManeuverConfig FromDoc(ManeuverConfig existing, DocNode doc)
    {
        if (existing == null)
		{
            existing = new ManeuverConfig();
		}
        // Fields are set with the reifier's default options; the class attributes decide which
        // fields may be missing.
        ConfigReifier.SetFieldsOnObject(ref existing, doc);
        return existing;
    }
}
