/*
 * Describes one gun mount for a unit, loaded from a DarkConfig document through FromDoc or built
 * directly with one of two partial constructors. The mount supplies its gun either inline through
 * gunTypeConfig or by template name, which GetGunConfig resolves against an SBConfig.
 * EnsureHasActionID and FromDoc make sure the mount and its inline gun type both end up named,
 * because the mount name is both the ActionID and the seed for mountId. The IActionableConfig
 * members are fixed stubs: no cost, no cooldown sync, and Perform and Consume do nothing.
 */
using UnityEngine;
using System;
using DarkConfig;

#pragma warning disable 618

[Serializable]
public class GunMountConfig
	: IActionableConfig
{
	/// <summary>
	/// Used by FromDoc when no existing instance is passed, so every field starts at its default
	/// and the document fills in the rest.
	/// </summary>
	public GunMountConfig()
	{
	}

    /// <summary>
    /// Sets only the sync and reload settings and an inline gun type; every other readonly field,
    /// including fireMode and firingArc, keeps its default.
    /// </summary>
    public GunMountConfig(string mountName, GunTypeConfig typeConfig, bool doesReloadWhenTriggerPressed, bool doesSyncChildrenWhenTriggerPressed, string syncTo, float syncOffset) 
    {
        this.mountName = mountName;
        this.gunTypeConfig = typeConfig;
        this.doesSyncChildrenWhenTriggerPressed = doesSyncChildrenWhenTriggerPressed;
        this.doesReloadWhenTriggerPressed = doesReloadWhenTriggerPressed;
        this.syncTo = syncTo;
        this.syncOffset = syncOffset;
    }

    /// <summary>
    /// Sets only the aiming and flash fields, leaving both gunTypeConfig and gunTemplateName null,
    /// so GetGunConfig returns null for such a mount.
    /// </summary>
    public GunMountConfig(
        string mountName,
        FireMode fireMode,
        float firingArc,
        float slewRate,
        float flashOffset,
        bool isShowingFlash)
    {
        this.mountName = mountName;
        this.fireMode = fireMode;
        this.firingArc = firingArc;
        this.slewRate = slewRate;
        this.flashOffset = flashOffset;
        this.isShowingFlash = isShowingFlash;
    }

    /// <summary>
    /// Computed lazily and cached in mountIdOverride, where 0 means "not yet set". The hash is
    /// folded into 16 bits by XORing its high half into its low half: a hash of 0x12345678 gives
    /// 0x12345678 ^ 0x1234 and keeps 0x444C. With no name, the object's own hash is used, so the id
    /// is not stable across instances.
    /// </summary>
    public ushort mountId
	{
		get 
		{ 
			if (mountIdOverride == 0)
			{
				int hashcode = mountName == null ? GetHashCode() : mountName.GetHashCode();
				mountIdOverride = (ushort)(hashcode ^ (hashcode >> 16));
			}
			return mountIdOverride;
		}
	}

    /// <summary>
    /// An inline gunTypeConfig takes priority over gunTemplateName; verbose is passed to LookupGun
    /// unchanged.
    /// </summary>
    public GunTypeConfig GetGunConfig(SBConfig configInstance, bool verbose = true)
    {
        if (gunTypeConfig != null)
        {
            return gunTypeConfig;
        }
        else if (gunTemplateName != null)
        {
            return configInstance.LookupGun(gunTemplateName, verbose);
        }
        else
        {
            // No gun config to return
            return null;
        }
    }

    public string PhantasmName
    {
        get { return "gunmount"; }
    }

    /// <summary>
    /// These action members report fixed values, so a mount never costs energy, never shares a
    /// cooldown and never locks its slot.
    /// </summary>
    public bool IsCooldownSyncd
    {
        get { return false; }
    }


    public string CooldownSyncTarget
    {
        get { return null; }
    }

    public float EnergyCost
    {
        get { return 0; }
    }

    public bool OnlyTriggersOnPress
    {
        get { return false; }
    }

    public ShieldReaction ReactToShield
    {
        get { return ShieldReaction.PerformWithCancel; }
    }

    public void Perform(UnitScript actor, EquipmentSlot trigger, float elapsed, int targetShortId)
    {
    }

    public void Consume(GameServer gameServer, UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord)
    {
    }

    public string ActionID
    {
        get { return mountName; }
    }
	
	/// <summary>
	/// Names the mount only when it has no name; baseName "plane" with index 2 gives
	/// "plane_mount_2", and an unnamed inline type becomes "_plane_mount_2_type".
	/// </summary>
	public void EnsureHasActionID(string baseName, int uniqueIndex)
	{
		if (String.IsNullOrEmpty(mountName))
		{
			mountName = String.Format("{0}_mount_{1}", baseName, uniqueIndex);
			EnsureTypeConfigNamed();
		}
	}
	
	/// <summary>
	/// The inline gun type is renamed only if its own name is empty, so explicit names from the
	/// document are kept.
	/// </summary>
	private void EnsureTypeConfigNamed()
	{
		if (gunTypeConfig != null && String.IsNullOrEmpty(gunTypeConfig.name))
		{
			gunTypeConfig.name = String.Format("_{0}_type", mountName);
		}
	}

    public override string ToString()
    {
        return String.Format("MountConfig {0}", mountName);
    }

    /// <summary>
    /// Fields absent from the document keep their values on an existing instance. The gun type is
    /// named only once a mount name is known, since its name is built from that mount name.
    /// </summary>
    public static GunMountConfig FromDoc(GunMountConfig existing, DocNode doc)
    {
        if (existing == null) existing = new GunMountConfig();
        ConfigReifier.SetFieldsOnObject(ref existing, doc);
		
		if (!String.IsNullOrEmpty(existing.mountName))
		{
			// other stuff is set so name the typeconfig
			existing.EnsureTypeConfigNamed();
		}
		
        return existing;
    }

    /// <summary>
    /// Priority is a nonzero rofOverride, then the caller's type, then the inline type, then 0.
    /// With rofOverride 0 and an inline rof of 5, the result is 5; with a template name alone and
    /// no caller type, the result is 0.
    /// </summary>
    public float GetRof(GunTypeConfig typeConfigOverride = null)
    {
        if (rofOverride != 0f)
        {
            return rofOverride;
        }
        if (typeConfigOverride != null)
        {
            return typeConfigOverride.rof;
        }
        return gunTypeConfig == null ? 0 : gunTypeConfig.rof;
    }

    public bool IsPossibleToConsume(UnitScript us, InventoryItem item, PlayerRecord playerRecord, PlaneRecord planeRecord, out string error)
    {
        error = null;
        return false;
    }

    public bool IsLockingSlotUntilRelease()
    {
        return false;
    }

    /// <summary>
    /// Doubles as ActionID and as the hash seed for mountId, so renaming after mountId has been
    /// read leaves the cached id unchanged.
    /// </summary>
    public string mountName;
	public ushort mountIdOverride;

    public readonly float mountAngle;   //either global angle (range -180 to 180) or relative angle (range -180 to 180)
	public readonly float firingArc;
	public readonly float slewRate;	//if != -1, limits rate of turn of this mount

	public readonly float flashOffset;
	public readonly bool isShowingFlash = true;
	public readonly string flashPrefab;

  // gunmounts can either reference a gun config by name, or they can specify one in their
	// own config document
	public readonly string gunTemplateName;
	public readonly GunTypeConfig gunTypeConfig;

    public readonly FireMode fireMode;
    public readonly Vector2 offset;

    /// <summary>
    /// rofOverride is read by GetRof, where 0 means "use the gun type's rate".
    /// </summary>
    public readonly float rofOverride;
    public readonly float lifetimeOverride;
    public readonly float speedOverride;
    public readonly float spreadOverride;
    public readonly float damageOverride;
    public readonly float cooldownOverride;
    public readonly int burstOverride;
    public readonly EffectType effectOverride;
    public readonly float effectAmountOverride;
    public readonly float effectTimeOverride;
    public readonly float effectDamageOverride;
    public float bulletSizeOverride;
    public float turnOverride;
    public readonly int multiBulletsOverride;
    public readonly float multiSpreadOverride;
    public readonly Vector2 multiOffsetOverride;
    public readonly float multiLifetimeOverride;

    public readonly float rangeOverride;
	public string hueOverride;
	public string paletteOverride;
    public string prefabOverride;

	public readonly float sprinklerStartAngle;
	public readonly float sprinklerIncrementAngle;
	public readonly bool sprinklerFlyback;
	public readonly float sprinklerTurnbackAngle;
    public readonly float signalTime;

    public readonly string syncTo;
    public readonly float syncOffset;
    public readonly bool doesStopReloadingWhenTriggerHeld;
    public readonly bool doesReloadWhenTriggerPressed;
    public readonly bool doesSyncChildrenWhenTriggerPressed;


    public GunMountSFXConfig sfx = new GunMountSFXConfig();

    /// <summary>
    /// Marked to be skipped when the document is applied to this object.
    /// </summary>
    [ConfigIgnore]
	public float defaultBulletSize;
    [ConfigIgnore]
	public string defaultPrefab;
	[ConfigIgnore]
	public string defaultHue;
	[ConfigIgnore]
	public string defaultPalette;
}
