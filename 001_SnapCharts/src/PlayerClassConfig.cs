/*
 * Describes a player class loaded from config and answers questions about it during play. FromDoc
 * fills the fields and stops there if the class is prerelease and that content is hidden.
 * Otherwise it places a named maneuver in the Armor slot, gives the Engine slot the shared
 * SuperSpeedConfig when none is set, and indexes variants by id and short net id. PostReify later
 * warns about action slots outside the UI and about an unknown starting cloud. The stat helpers
 * fold every matching StatMod into one additive or multiplicative result, using levels supplied by
 * a caller delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DarkConfig;
using VeldeNia.Common;

[ConfigAllowMissing]
public class PlayerClassConfig : NetIdentifiedConfig
{
	/// <summary>
	/// Maps the caller's level and a StatMod's leveling source to the level used for that mod.
	/// </summary>
	public delegate int GetLevelBySource(int contextLevel, StatMod.LevelingSource levelingSource);

    /// <summary>
    /// Used by ConditionBasedItemActions.Matches: Always ignores levels, Plane tests the plane
    /// level, and Item tests the item level.
    /// </summary>
    public enum LevelType
    {
        Always,
        Plane,
        Item,
    }

    public string id;
    public int sortKey;
    public string unlockItemId;


    #region Aesthetic Stuff

    [ConfigMandatory]
    public string name;               //name that shows up in class select
    [ConfigMandatory]
    public string planeName;
    public string basicTutorial;  //(Now a gen name)  Show this cockpit when we equip base bite
    public string additionalTutorial;              //Show this cockpit when we equip a weird weapon
    public string art;

    #endregion

    
    [ConfigMandatory]
    public string[] allowedItemTags;

    /// <summary>
    /// Returned by GetUpgradeCap when no upgradeCaps entry names the stat.
    /// </summary>
    public int defaultUpgradeCap = 50;
    public int totalUpgradeCap = 400;

    [ConfigMandatory]
    public StatMod[] statMods;

    public StartingItem[] startingItems;
    public Dictionary<EquipmentSlot, IList<IActionableConfig>> actions;
    public ActionCombo itemActionCombo;

    public bool preRelease;

    public string portrait;

    public float aimSecondaryRange;

    public Dictionary<EquipmentSlot, List<ConditionBasedItemActions>> permanentActionsBasedOnItems;

    public UpgradeCap[] upgradeCaps;

    [ConfigMandatory]
    public readonly VariantConfig[] variants;

    /// <summary>
    /// Filled from variants at the end of FromDoc. A hidden prerelease class returns before that
    /// step and keeps the empty container.
    /// </summary>
    [ConfigIgnore]
    public NetIdentifiedContainer<VariantConfig> variantsContainer = new NetIdentifiedContainer<VariantConfig>();

    public bool disableGunsWhenSuperspeeding;

    public float rangeMultiplierWhenSuperspeeding = 1.0f;
    public float damageMultiplierWhenSuperspeeding = 1.0f;
    public float damageMultiplierWhenNotSuperspeeding = 1.0f;

    public string defaultMovement = "Default";

    public bool hideIfLocked;

    /// <summary>
    /// FromDoc turns this name into the Armor action, and DoesAllowManeuver compares its hash.
    /// </summary>
    private string maneuver;

	public override string humanReadableID
	{
		get { return this.id; }
		set { this.id = value; }
	}

	public VariantConfig GetDefaultVariant()
	{
		return GetVariantById("default");
	}
	public VariantConfig GetVariantById( string searchId )
	{
		// A class with no variants array returns null before the container is used.
		if( this.variants == null )
			return null;

		return this.variantsContainer.Get(searchId, complainIfMissing: false);
	}
	public VariantConfig GetVariantByNetIdShort(short searchNetId)
	{
		if( this.variants == null )
			return null;

		return this.variantsContainer.Get(searchNetId, complainIfMissing: false);
	}

    public IList<IActionableConfig> GetActions(EquipmentSlot slot)
    {
        IList<IActionableConfig> actions = null;
        // Null both when the class has no actions dictionary and when the slot is not in it.
        if (this.actions != null && this.actions.TryGetValue(slot, out actions))
        {
            return actions;
        }
        return null;
    }

	public string GetStartingItemID(EquipmentSlot slot)
	{
		// The first entry for the slot wins, and null means no match. startingItems must not be
		// null here.
		for (int i = 0; i < startingItems.Length; i++)
		{
			if (startingItems[i].slot == slot)
			{
				return startingItems[i].item;
			}
		}
		return null;
	}

	public string StartingSecondaryID
	{
		get { return GetStartingItemID(EquipmentSlot.SecondaryAttack); }
	}

	/// <summary>
	/// Returns the name of the first CloudConfig bound to the starting secondary item. Gives null
	/// if config is null, if the item is unknown, or if it binds no cloud.
	/// </summary>
	public string GetStartingCloud(SBConfig config)
	{
        string item = StartingSecondaryID;
        if (config == null)
        {
            return null;
        }
        ItemConfig itemconfig = config.GetItemConfig(StartingSecondaryID, false);
	    if (itemconfig == null)
		{
			return null;
		}
		for (int ii = 0; ii < itemconfig.BoundActionCount; ++ii)
		{
			var cloudConfig = itemconfig.boundActions[ii] as CloudConfig;
			if (cloudConfig != null)
			{
				return cloudConfig.name;
			}
		}
		return null;
	}

	public string StartingMainGunID
	{
		get
		{
			return GetStartingItemID(EquipmentSlot.MainGun);
		}
	}

    public AdditiveStatMod GetAdditiveStatModifier(string stat, int contextLevel, GetLevelBySource levelBySource)
    {
        // Starts from Zero and merges one term for each StatMod whose name matches and whose math
        // is Add. With no delegate, every mod is computed at level 0.
        AdditiveStatMod m = AdditiveStatMod.Zero;
        foreach (StatMod sm in statMods)
        {
            if (sm.name == stat && sm.math == StatModMath.Add)
            {
                int level = levelBySource != null ? levelBySource(contextLevel, sm.levelingSource) : 0;
                m.Merge(UnitScript.ComputeAdditiveSkillMod(sm.amount, level, sm.leveling));
            }
        }
        return m;
    }

    public MultiplicativeStatMod GetMultiplicativeStatModifier(string stat, int contextLevel, GetLevelBySource levelBySource)
    {
        // Same pattern for Multiply math, starting from One, so a stat with no matching mod keeps
        // the identity value.
        MultiplicativeStatMod m = MultiplicativeStatMod.One;
        foreach (StatMod sm in statMods)
        {
            if (sm.name == stat && sm.math == StatModMath.Multiply)
            {
                int level = levelBySource != null ? levelBySource(contextLevel, sm.levelingSource) : 0;
                m.Merge(UnitScript.ComputeMultiplicativeSkillMod(sm.amount, level, sm.leveling));
            }
        }
        return m;
    }

    public AdditiveStatMod GetPostAdditiveStatModifier(string stat, int contextLevel, GetLevelBySource levelBySource)
    {
        // PostAdd mods are gathered here, apart from the Add mods that GetAdditiveStatModifier
        // collects.
        AdditiveStatMod m = AdditiveStatMod.Zero;
        foreach (StatMod sm in statMods)
        {
            if (sm.name == stat && sm.math == StatModMath.PostAdd)
            {
                int level = levelBySource != null ? levelBySource(contextLevel, sm.levelingSource) : 0;
                m.Merge(UnitScript.ComputeAdditiveSkillMod(sm.amount, level, sm.leveling));
            }
        }
        return m;
    }


    /// <summary>
    /// The first non-null entry with a matching statName wins. For example, caps [speed:80,
    /// speed:90] give 80 for speed and defaultUpgradeCap for any other stat.
    /// </summary>
    public int GetUpgradeCap(string statName)
    {
        if (this.upgradeCaps != null)
        {
            for (int i = 0; i < this.upgradeCaps.Length; ++i)
            {
                if (this.upgradeCaps[i] != null && this.upgradeCaps[i].statName == statName)
                {
                    return this.upgradeCaps[i].cap;
                }
            }
        }
        return this.defaultUpgradeCap;
    }

    public bool DoesAllowItemTag(string tag)
    {
        // A null or empty tag counts as allowed. Any other tag needs an exact, case-sensitive
        // match in allowedItemTags.
        return string.IsNullOrEmpty(tag) || this.allowedItemTags.Contains(tag);
    }

    public bool DoesAllowItemTag(string tag, Pilot pilot)
    {
        if (this.DoesAllowItemTag(tag)) return true;
        // The pilot is asked only when the class's own tags refuse the tag.
        return pilot != null && pilot.CanEquip(tag);
    }

    public bool DoesAllowManeuver(int maneuverID)
    {
        // Matches by the name's reliable hash, so distinct names that share a hash also match.
        return maneuver != null && maneuver.GetReliableHash() == maneuverID;
    }


    /// <summary>
    /// Compares the template name's reliable hash with the spawn hashes that SBConfig.Instance
    /// keeps for each allowed tag. Tags with no entry are skipped.
    /// </summary>
    public bool DoesAllowSpawningUnit(string templateName)
    {
        int templateNameHash = templateName.GetReliableHash();

        foreach (string tag in this.allowedItemTags)
        {
            HashSet<int> hashesSpawned = SBConfig.Instance.itemTagsToUnitSpawnHashes.GetDefault(tag);
            if (hashesSpawned != null)
            {
                if (hashesSpawned.Contains(templateNameHash))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool DoesAllowSpawningCloud(CloudConfig cloudConfig)
    {
        // A cloud can be allowed in two ways: through the per-tag hash sets, as in
        // DoesAllowSpawningUnit, or through a CloudConfig bound to an item listed in
        // permanentActionsBasedOnItems, matched by hash. The level and state conditions on those
        // entries are not checked here.
        int cloudNameHash = cloudConfig.name.GetReliableHash();

        foreach (string tag in this.allowedItemTags)
        {
            HashSet<int> hashesSpawned = SBConfig.Instance.itemTagsToCloudSpawnHashes.GetDefault(tag);
            if (hashesSpawned != null)
            {
                if (hashesSpawned.Contains(cloudNameHash))
                {
                    return true;
                }
            }
        }

        foreach (KeyValuePair<EquipmentSlot, List<ConditionBasedItemActions>> kvp in permanentActionsBasedOnItems)
        {
            foreach (ConditionBasedItemActions cba in kvp.Value)
            {
                if (cba != null)
                {
                    ItemConfig itemConfig = SBConfig.Instance.GetItemConfig(cba.id);
                    if (itemConfig != null)
                    {
                        // look for a cloud
                        foreach (IActionableConfig boundAction in itemConfig.boundActions)
                        {
                            CloudConfig chkConfig = boundAction as CloudConfig;
                            if (chkConfig != null)
                            {
                                if (chkConfig.hash == cloudConfig.hash)
                                {
                                    // this class has a way to spawn the cloud
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
        }

        return false;
    }

    public void PostReify(SBConfig config)
    {
        // Skips every check for a hidden prerelease class, matching the early return in FromDoc.
        if (this.preRelease && !SBConfig.IsShowingPreleaseContent())
        {
            return;
        }

        if (this.actions != null) {

			foreach( EquipmentSlot slot in this.actions.Keys )
			{
				// A slot with no UI index only causes a warning; its actions still get IDs below.
				if( InventoryDisplay.GetSlotIndex(slot) < 0 )
				{
					Jot.Warn( "actions list on class", this.id, "cannot contain", slot, "; only the 4 main UI slots." );
				}
				// The prefix joins the class id and the slot name; for example, class "scout"
				// gives "scout_MainGun" for the main gun slot.
				string parentPrefix = string.Format( "{0}_{1}", this.id, slot );
				IActionableConfigHelpers.AddMissingActionIDs(this.actions[slot], parentPrefix, config);
			}
        }

		// The starting cloud must be a key in config.GetCloudConfigs(); an unknown cloud is only
		// warned about.
		var cloudStr = GetStartingCloud(config);
		if(!string.IsNullOrEmpty(cloudStr)
			&& !config.GetCloudConfigs().ContainsKey(cloudStr))
		{
			Jot.Warn( "player class ", this.id, "specifies unknown cloud", cloudStr );
		}
	}


    public static PlayerClassConfig FromDoc(PlayerClassConfig existing, DarkConfig.DocNode doc)
    {
        bool existingNull = false;

        if (existing == null)
        {
            existingNull = true;
            existing = new PlayerClassConfig();
        }
        // Fields are set before the prerelease check, so a hidden class keeps its parsed values
        // but gets no default actions and no variant index.
        ConfigReifier.SetFieldsOnObject(ref existing, doc);

        // do not parse the rest of the config if its prerelease and running a real release (not on hp button!)
        if (existing.preRelease && !SBConfig.IsShowingPreleaseContent())
        {
            return existing;
        }

        // A named maneuver replaces anything the document put in the Armor slot, but only when
        // SBConfig.Instance already exists.
        if (!string.IsNullOrEmpty(existing.maneuver)) {
            if(existingNull) {
            }
            if (existing.actions == null) {
                // Dictionaries created here use SBAComparer.EquipmentSlot as comparer; a
                // dictionary loaded from the document keeps its own.
                existing.actions = new Dictionary<EquipmentSlot, IList<IActionableConfig>>(SBAComparer.EquipmentSlot);
            }

            if (SBConfig.Instance != null) {
                existing.actions[EquipmentSlot.Armor] = new ManeuverConfig[] { SBConfig.Instance.GetManeuverConfig(existing.maneuver) };
            }
        }

        // An Engine entry from the document is kept. Otherwise the shared
        // SuperSpeedConfig.Instance is put there, so every visible class ends up with an Engine
        // action.
        bool hasExplicitEngine = existing.actions != null && existing.actions.ContainsKey(EquipmentSlot.Engine);
        if (!hasExplicitEngine) {
            if (existing.actions == null) {
                existing.actions = new Dictionary<EquipmentSlot, IList<IActionableConfig>>(SBAComparer.EquipmentSlot);
            }

            existing.actions[EquipmentSlot.Engine] = new SuperSpeedConfig[] { SuperSpeedConfig.Instance };
        }

        // Rebuilt from variants on each load. GetVariantById and GetVariantByNetIdShort read only
        // this container.
        existing.variantsContainer = NetIdentifiedContainer<VariantConfig>.FromEnumerable(existing.variantsContainer, existing.variants);

        return existing;
    }

    public class ConditionBasedItemActions
    {
        public int min;
        public int max = 10000;
        public string id;

        public LevelType type;
        public UnitScript.States? maneuverState;

        public bool Matches(int planeLevel, int itemLevel, UnitScript.States currentManeuverState)
        {
            // Always passes whatever the levels. Plane and Item check an inclusive range; with the
            // defaults 0 and 10000, an Item entry passes at item level 5 and fails at 10001.
            bool pass = ((type == LevelType.Always) || 
                         (type == LevelType.Plane && min <= planeLevel && planeLevel <= max) ||
                         (type == LevelType.Item && min <= itemLevel && itemLevel <= max));

            // When maneuverState is not set, any current state passes.
            bool maneuverStatePass = !maneuverState.HasValue || maneuverState.Value == currentManeuverState;

            return pass && maneuverStatePass;
        }
    }
}
