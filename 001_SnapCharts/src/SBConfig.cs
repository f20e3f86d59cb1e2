/*
 * Loads the game's configuration from DarkConfig documents, indexes it, and answers lookups by
 * name, short hash, id or integer hash. LoadFreeConfiguration is the coroutine that drives
 * loading. It applies a set of standalone files, then runs five ordered passes. Pass 0 loads
 * effects, maneuvers, clouds and items; pass 1 loads loot tables, spawn rules and the gun list;
 * pass 2 loads units; pass 3 loads unlocks and territories; pass 4 loads gun defaults, quests and
 * the rest. After the passes it validates units, applies gun defaults, and sets up player classes,
 * skills and buffs. Many load callbacks clear or unregister what they added before adding it
 * again, so a repeated run replaces entries rather than duplicating them.
 */
using System.Collections.Generic;
using System.Collections;
using System.IO;
using UnityEngine;
using DarkConfig;
using VeldeNia.Common;
using System;

/// <summary>
/// Largely imitates the methods used in Config.cs for convenient reference... but the way it gets stuff is totally different, so you can't necessarily just swap them out.
/// </summary>
public class SBConfig
{

	/// <summary>
	/// Backing field for Instance. Nothing here creates an instance, so it stays null until a
	/// caller assigns one, and HasInstance reports whether that has happened.
	/// </summary>
	static SBConfig _instance = null;

	public static bool HasInstance
	{
		get { return _instance != null; }
	}

	public static SBConfig Instance
	{
		get { return _instance; }
		set { _instance = value; }
	}

	public VersionConfig versionConfig;
	public SkillTreeConfig skillTreeConfig;

	/// <summary>
	/// Filled by ImportManeuverConfigs and null until the maneuvers file has loaded, so
	/// GetManeuverConfig throws on the Count access if it is called before then.
	/// </summary>
	List<ManeuverConfig> maneuverConfigs = null; //Maneuver Array
	/// <summary>
	/// This is the first entry named "default", or null when the file has none.
	/// </summary>
	ManeuverConfig defaultManeuverConfig = null; //Default Maneuver Config
	/// <summary>
	/// Holds the names of all maneuvers in file order. The array is rebuilt on each maneuver load,
	/// and IsValidManeuver searches it.
	/// </summary>
	IList<string> maneuverTypes;

	Dictionary<string, IslandQuestEnemyConfig> islandQuestEnemyConfigs;  
	/// <summary>
	/// Loaded lazily by SetupPlayerClassConfigs and null before that.
	/// </summary>
	NetIdentifiedContainer<PlayerClassConfig> playerClassConfigs;  
	TierConfig _tierConfig;
	
	/// <summary>
	/// Filled from namedSusceptibilities in pass 0; a lookup made before that pass calls
	/// ContainsKey on a null dictionary and throws.
	/// </summary>
	Dictionary<string, Dictionary<EffectType, float>> _namedSusceptibilities;
	Dictionary<string, EffectSpec> _namedEffectSpecs;
	public Dictionary<string, string> unitPaletteTextures;
	public ConversationsFileConfig conversationsFile;
	/// <summary>
	/// Feature flags from the allocs file. A disabled "hotload" flag switches file hotloading off
	/// before the main passes run.
	/// </summary>
	public FeatureFlags knownAllocs;
 
	public QuickstartConfig quickstart = new QuickstartConfig();

	/// <summary>
	/// Gun types keyed by optionCode. The first gun type that claims a code keeps it.
	/// </summary>
	public Dictionary<string, GunTypeConfig> registeredGunOptions = new Dictionary<string, GunTypeConfig>();

	/// <summary>
	/// Scatter entries grouped by size, each set carrying a running rate total that RegisterScatter
	/// builds.
	/// </summary>
	public Dictionary<string, ScatterConfigSet> scatterSets = new Dictionary<string, ScatterConfigSet>();
	Dictionary<string, TerrainConfig> registeredTerrains = new Dictionary<string, TerrainConfig>();
    
	/// <summary>
	/// Distinct territory names from all registered terrains, kept in first-seen order.
	/// </summary>
	public List<string> registeredTerritories = new List<string>();
	
	TerritoryTileConfigContainer territoryConfigs;
	public GroundAssetConfigContainer groundAssetConfigs = null;
	public List<PlayerWhitelistEntry> playerWhitelist = null;
	public InstantEffectConfigContainer instantEffects = null;
	/// <summary>
	/// Keyed by the short id from StatefulEffectHelpers. FindStatefulEffect treats id 0 as no
	/// effect.
	/// </summary>
	public Dictionary<short, StatefulEffectConfig> statefulEffects = null;
	public CameraConfig cameraConfig = null;
	
	Dictionary<string, ItemConfig> registeredItems = new Dictionary<string, ItemConfig>();
	public TradingConfig trading = null;
	
	public List<SkillConfig> skillConfigs = new List<SkillConfig>();
	Dictionary<string, SkillConfig> registeredSkills = new Dictionary<string, SkillConfig>();
	
	public List<BuffConfig> buffConfigs = new List<BuffConfig>();
	Dictionary<string, BuffConfig> registeredBuffs = new Dictionary<string, BuffConfig>();
	
	public List<BuffPoolConfig> buffPoolConfigs = new List<BuffPoolConfig>();
	Dictionary<string, BuffPoolConfig> registeredBuffPools = new Dictionary<string, BuffPoolConfig>();
	
	public List<BuffTagConfig> buffTagConfigs = new List<BuffTagConfig>();
	Dictionary<string, BuffTagConfig> registeredBuffTags = new Dictionary<string, BuffTagConfig>();
	
	public UnitColors unitColors = null;
	public StoreConfig storeConfig = null;
	
	public List<string> rankBadges = null;
	
	/// <summary>
	/// Filled through RegisterBossSpawnRule: the outer key is the unit name and the inner key is
	/// the territory. GetSpawnRules hands either map out by spawn type name.
	/// </summary>
	Dictionary<string, Dictionary<string, SpawnRule>> registeredNonBossSpawnRulesByTerritory = new Dictionary<string, Dictionary<string, SpawnRule>>();
	Dictionary<string, Dictionary<string, SpawnRule>> registeredFinalBossSpawnRulesByBossName = new Dictionary<string, Dictionary<string, SpawnRule>>();
	
	/// <summary>
	/// Items grouped by equipment slot, then by tier. One item can sit in several buckets; for
	/// example, Health and Energy items also go under Consumable.
	/// </summary>
	Dictionary<EquipmentSlot, Dictionary<int, List<ItemConfig>>> registeredBucketedItems = new Dictionary<EquipmentSlot, Dictionary<int, List<ItemConfig>>>(SBAComparer.EquipmentSlot);
	
	public Dictionary<string, State[]> namedUnitStates = null;
	
	/// <summary>
	/// Actions keyed by the reliable hash of their ActionID, filled by RegisterAction.
	/// </summary>
	Dictionary<int, IActionableConfig> actionConfigs = new Dictionary<int, IActionableConfig>();
	
	/// <summary>
	/// Raw quest documents keyed by quest id across all Quests files. ProcessQuest turns each one
	/// into a QuestConfig.
	/// </summary>
	Dictionary<string, DocNode> questConfigDocs = new Dictionary<string, DocNode>();
	List<QuestConfig> questConfigs = new List<QuestConfig>();
	Dictionary<string, QuestConfig> registeredQuestConfigs = new Dictionary<string, QuestConfig>();
	List<QuestGiverConfig> questGiverConfigs = new List<QuestGiverConfig>();
	Dictionary<string, QuestGiverConfig> registeredQuestGiverConfigs = new Dictionary<string, QuestGiverConfig>();
	Dictionary<string, float> questRewardVagueCategories = new Dictionary<string, float>();
	
	public NetIdentifiedContainer<QuickChatConfig> QuickChatConfigs;
	public NetIdentifiedContainer<CloudFXConfig> CloudFXConfigs;
	public NetIdentifiedContainer<TrailFXConfig> TrailFXConfigs;
	public NetIdentifiedContainer<ArtReplacementConfig> ArtReplacementsConfigs;


	/// <summary>
	/// Public property over the protected globalConfig field declared further down. The property
	/// and GetGlobalConfig read and write the same value.
	/// </summary>
	public GlobalConfig _globalConfig
	{
		get { return globalConfig; }
		set { globalConfig = value; }
	}
	GradientNames gradientNames;
	
	/// <summary>
	/// Loads gradientNames on the first call and returns the cached object on later calls. The
	/// cache belongs to this instance.
	/// </summary>
	public GradientNames GetGradientNames()
	{
		if (gradientNames == null)
			Config.Apply<GradientNames>("gradientNames", ref gradientNames);
		return gradientNames;
	}
	
	/// <summary>
	/// Clouds by name and by short hash, both filled by ImportClouds. On a hash clash the by-hash
	/// map keeps the first cloud.
	/// </summary>
	Dictionary<string, CloudConfig> cloudConfigs = new Dictionary<string, CloudConfig>();
	Dictionary<short, CloudConfig> cloudConfigsByHash = new Dictionary<short, CloudConfig>();

	/// <summary>
	/// Gun types by name and by short hash, plus mounts by mountId. RegisterGunConfig and
	/// DeregisterGunConfig keep the two gun type maps in step, while mounts come from items and
	/// skills.
	/// </summary>
	Dictionary<string, GunTypeConfig> _gunTypeFromName = new Dictionary<string, GunTypeConfig>();
	Dictionary<short, GunTypeConfig> _gunTypeFromHash = new Dictionary<short, GunTypeConfig>();
	Dictionary<uint, GunMountConfig> _gunMountFromId = new Dictionary<uint, GunMountConfig>();

	/// <summary>
	/// Gun default rule sets, each covering a set of unit tiers. They are loaded in pass 4.
	/// </summary>
	List<GunDefaults> gunDefaultsContainer = new List<GunDefaults>();

	/// <summary>
	/// Units by templateName and by short hash. OnLoadUnit fills both maps together.
	/// </summary>
	Dictionary<string, UnitConfig> _unitConfigFromName = new Dictionary<string, UnitConfig>();
	Dictionary<short, UnitConfig> _unitConfigFromHash = new Dictionary<short, UnitConfig>();
	/// <summary>
	/// Named loot tables keyed by lootTableId. A reload passes the existing entry to Reify as its
	/// target.
	/// </summary>
	Dictionary<string, LootTableDef> _lootTableFromId = new Dictionary<string, LootTableDef>();
	
	Dictionary<string, List<SpawnRule>> _spawnRulesByName = new Dictionary<string, List<SpawnRule>>();
	Dictionary<string, SpawnRuleDef> _spawnRuleDefs = new Dictionary<string, SpawnRuleDef>();
	public List<LegalNotice> legalNotices = new List<LegalNotice>();
	public Dictionary<string, NpcPortraitConfig> npcPortraitConfigs = new Dictionary<string, NpcPortraitConfig>();

	/// <summary>
	/// Returns null for an unknown name; when warnIfMissing is set it also logs and pauses the
	/// editor through Debug.Break. A null name makes ContainsKey throw ArgumentNullException.
	/// </summary>
	public Dictionary<EffectType, float> GetElementSusceptibilityTable(string name, bool warnIfMissing = true)
	{
		if (!_namedSusceptibilities.ContainsKey(name))
		{
			if (warnIfMissing)
			{
				Jot.Error("No susceptibility named", name, "look in namedSusceptibilities.bytes");
				Debug.Break();
			}
			return null;
		}
		return _namedSusceptibilities[name];
	}

	/// <summary>
	/// Unlike the susceptibility lookup, a missing spec is always logged and pauses before null is
	/// returned.
	/// </summary>
	public EffectSpec GetEffectSpec(string name)
	{
		if (!_namedEffectSpecs.ContainsKey(name))
		{
			Jot.Error("No effect spec named", name, "look in namedEffects.bytes");
			Debug.Break();
			return null;
		}
		return _namedEffectSpecs[name];
	}

	/// <summary>
	/// Returns 0 for a null, empty or unknown name, so callers cannot tell those cases apart from a
	/// unit whose hash is 0.
	/// </summary>
	public short GetTemplateHash(string templateName)
	{
		UnitConfig unitConfig = GetUnitConfig(templateName);
		if (unitConfig != null)
			return unitConfig.hash;
		return 0;
	}


	public UnitConfig GetUnitConfig(short nameHash)
	{
		UnitConfig config;
		if (_unitConfigFromHash.TryGetValue(nameHash, out config))
			return config;
		return null;
	}

	public UnitConfig GetUnitConfig(string name)
	{
		if (string.IsNullOrEmpty(name))
			return null;

		return _unitConfigFromName.GetDefault(name, null);
	}

	/// <summary>
	/// Builds a new list from the by-hash map on each call, so changing the returned list leaves
	/// the registry untouched. Order follows the dictionary's enumeration.
	/// </summary>
	public List<UnitConfig> GetAllUnitConfigs()
	{
		List<UnitConfig> list = new List<UnitConfig>();
		foreach (var kvp in _unitConfigFromHash)
			list.Add(kvp.Value);

		return list;
	}

	/// <summary>
	/// A miss logs, pauses and returns null. LookupGun(string) behaves differently and falls back
	/// to GunTypeConfig.basicGun.
	/// </summary>
	public GunTypeConfig GetGunTypeConfig(string name)
	{
		GunTypeConfig config;
		if (_gunTypeFromName.TryGetValue(name, out config))
			return config;

		Jot.Error("Unrecognized gun type config", name);
		Debug.Break();
		return null;
	}

	/// <summary>
	/// A miss is logged and pauses the editor, then basicGun is returned so the caller still gets a
	/// gun type.
	/// </summary>
	public GunTypeConfig LookupGun(short gunHash)
	{
		GunTypeConfig config;
		if (_gunTypeFromHash.TryGetValue(gunHash, out config))
			return config;


		Jot.Error("Unrecognized gun hash", gunHash);
		Debug.Break();
		return GunTypeConfig.basicGun;
	}

	/// <summary>
	/// A miss only warns, and only when verbose is set; it never pauses, and the result is
	/// basicGun.
	/// </summary>
	public GunTypeConfig LookupGun(string gunTemplateName, bool verbose=true)
	{
		GunTypeConfig config;
		if (_gunTypeFromName.TryGetValue(gunTemplateName, out config))
			return config;


		if (verbose)
			Jot.Warn("Unrecognized gun type", gunTemplateName);
		return GunTypeConfig.basicGun;
	}

	/// <summary>
	/// Returns null on a miss after logging and pausing. The method is virtual, so a subclass can
	/// replace the lookup.
	/// </summary>
	public virtual GunMountConfig LookupGunMount(uint mountId)
	{
		GunMountConfig config;
		if (_gunMountFromId.TryGetValue(mountId, out config))
			return config;

		Jot.Error("Unrecognized gun mount id", mountId);
		Debug.Break();
		return null;
	}

	/// <summary>
	/// A null or empty id skips the lookup and goes straight to the warning and a null result.
	/// </summary>
	public LootTableDef GetLootTable(string lootTableId)
	{
		LootTableDef def;
		if (!string.IsNullOrEmpty(lootTableId) && _lootTableFromId.TryGetValue(lootTableId, out def))
			return def;
		Utils.LogWarning("Unrecognized loot table id " + lootTableId);
		return null;
	}

	public TerrainConfig getTerrainConfig(string terrainName)
	{
		return registeredTerrains.GetDefault(terrainName, null);
	}

	/// <summary>
	/// Registers a load callback for the maneuvers file. Each run reifies the list and picks the
	/// first entry named "default" as the default. It gives entries without an id their name as id,
	/// registers every entry as an action, and rebuilds maneuverTypes in list order.
	/// </summary>
	void ImportManeuverConfigs()
	{
		Config.Load("maneuvers", (DocNode doc) =>
		{
			ConfigReifier.Reify<List<ManeuverConfig>>(ref this.maneuverConfigs, doc);

			// Reset first, so a reload without a "default" entry leaves the default null rather
			// than pointing at an object from the earlier load.
			this.defaultManeuverConfig = null; //Reload Default Maneuver Config
			for (int i = 0; i < this.maneuverConfigs.Count; i++)
			{
				ManeuverConfig cfg = this.maneuverConfigs[i];
				if (defaultManeuverConfig == null && cfg.name == "default")
				{
					this.defaultManeuverConfig = cfg;
				}
				// Entries without an id take their name as id before they are registered as
				// actions.
				if (string.IsNullOrEmpty(cfg.id))
					cfg.id = cfg.name;

				RegisterAction(cfg);
			}

			// A string array serves as the IList, sized to the list count so index i lines up with
			// maneuverConfigs[i].
			this.maneuverTypes = new string[this.maneuverConfigs.Count];
			for (int i = 0; i < this.maneuverConfigs.Count; i++)
				this.maneuverTypes[i] = this.maneuverConfigs[i].name;

			return true;
		});
	}

	public List<ManeuverConfig> GetManeuverConfigs()
	{
		return maneuverConfigs;
	}

	/// <summary>
	/// Linear search comparing each entry's ActionID with the argument; returns the first match or
	/// null.
	/// </summary>
	public ManeuverConfig GetManeuverConfig(string maneuverID)
	{
		for (int i = 0; i < maneuverConfigs.Count; i++)
		{
			ManeuverConfig cfg = maneuverConfigs[i];
			if (cfg.ActionID.Equals(maneuverID))
				return cfg;
		}
		return null;
	}
	
	public ManeuverConfig GetDefaultManeuverConfig()
	{
		return defaultManeuverConfig;
	}

	/// <summary>
	/// Requires the maneuvers file to have loaded. Before that maneuverTypes is null, and calling
	/// Contains on it throws.
	/// </summary>
	public bool IsValidManeuver(string maneuverID)
	{
		return maneuverTypes.Contains(maneuverID);
	}

	public void RegisterAction(IActionableConfig actionToRegister) {
		// The key is the reliable hash of ActionID. Two ids with the same hash overwrite
		// each other, and the last one registered wins.
		int hashCode = actionToRegister.ActionID.GetReliableHash();
		actionConfigs[hashCode] = actionToRegister;
	}

	/// <summary>
	/// Uses the dictionary indexer, so an unregistered hash throws KeyNotFoundException instead of
	/// returning null.
	/// </summary>
	public IActionableConfig GetActionWithIDHash(int actionHash)
	{
		return actionConfigs[ actionHash ];
	}

	/// <summary>
	/// Converts the name to its short id and defers to the id overload.
	/// </summary>
	public StatefulEffectConfig  FindStatefulEffect(string nameOfEffectToFind)
	{
		short hasedName = StatefulEffectHelpers.IDFromName(nameOfEffectToFind);
		return FindStatefulEffect(hasedName);
	}

	public StatefulEffectConfig FindStatefulEffect(short idOfEffectToFind)
	{
		// Id 0 short-circuits to null without touching statefulEffects.
		return idOfEffectToFind == 0 ? null : statefulEffects.GetDefault(idOfEffectToFind, null);
	}

	public DocNode GetQuestConfigDoc(string id)
	{
		return questConfigDocs.GetDefault(id, null);
	}

	public QuestConfig GetQuestConfig(string id)
	{
		return registeredQuestConfigs.GetDefault(id, null);
	}

	public List<QuestConfig> GetQuestConfigs()
	{
		return questConfigs;
	}

	public QuestGiverConfig GetQuestGiverConfig(string id)
	{
		return registeredQuestGiverConfigs.GetDefault(id, null);
	}

	public List<QuestGiverConfig> GetQuestGiverConfigs()
	{
		return questGiverConfigs;
	}

	public Dictionary<string, float> GetQuestRewardVagueCategories()
	{
		return questRewardVagueCategories;
	}

	public Dictionary<string, IslandQuestEnemyConfig> GetIslandQuestEnemyConfigs()
	{
		return islandQuestEnemyConfigs;
	}

	/// <summary>
	/// Requires player classes to be loaded already, because this method does not trigger the lazy
	/// load.
	/// </summary>
	public bool IsAnyPlayerClassNamed(string id)
	{
		return playerClassConfigs.configsByStringId.ContainsKey(id);
	}

	/// <summary>
	/// Returns the first class whose unlockItemId equals itemId, in dictionary enumeration order,
	/// or null if none matches.
	/// </summary>
	public PlayerClassConfig GetUnlockedPlayerClassConfig(string itemId)
	{
		foreach (var kv in playerClassConfigs.configsByStringId) {
			var config = kv.Value;
			if (config.unlockItemId == itemId)
				return config;
		}
		return null;
	}

	/// <summary>
	/// Makes sure player classes are loaded before the lookup. The false and null arguments go to
	/// the container's Get unchanged.
	/// </summary>
	public virtual PlayerClassConfig GetPlayerClassConfig(string id)
	{
		SetupPlayerClassConfigs();
		return playerClassConfigs.Get(id, false, null);
	}

	/// <summary>
	/// Does not call SetupPlayerClassConfigs, so an earlier call must have loaded the classes.
	/// </summary>
	public virtual PlayerClassConfig GetPlayerClassConfig(short netId)
	{
		return playerClassConfigs.Get(netId, false, null);
	}

	public Dictionary<string, PlayerClassConfig> GetPlayerClassConfigs()
	{
		return playerClassConfigs.configsByStringId;
	}

	/// <summary>
	/// Raised at the end of each player class load, after pre-release classes have been removed.
	/// </summary>
	public Action OnPlayerClassesLoaded;
	/// <summary>
	/// Registers the load callback only while playerClassConfigs is null, so classes are set up
	/// once. Each run reifies the classes, lets each one finish setup through PostReify, and then
	/// removes pre-release classes. Names are collected first and removed after the loop, so the
	/// container is not changed while its dictionary is being enumerated.
	/// </summary>
	private void SetupPlayerClassConfigs()
	{
		bool doesShowPrerelease = IsShowingPreleaseContent();
		if (playerClassConfigs == null)
		{
			List<string> preReleaseClassNames = new List<string>();
			
			Config.Load("playerclasses", (DocNode doc) => {
				ConfigReifier.Reify(ref playerClassConfigs, doc);
				
				foreach (var kvp in playerClassConfigs.configsByStringId) {
					kvp.Value.PostReify(this);
				}
				
				preReleaseClassNames.Clear();
				foreach (var kv in playerClassConfigs.configsByStringId)
				{
					// IsPreReleaseContentRestricted returns true for any argument, so every class
					// marked preRelease is removed here.
					if (IsPreReleaseContentRestricted(doesShowPrerelease) && kv.Value.preRelease)
					{
						preReleaseClassNames.Add(kv.Key);
					}
				}
				
				for(int i=0;i<preReleaseClassNames.Count;++i)
				{
					playerClassConfigs.Remove(preReleaseClassNames[i]);
				}
				
				if(OnPlayerClassesLoaded != null)
				{
					OnPlayerClassesLoaded();
				}
				
				return true;
			});
		}
	}


	public TerritoryTileConfigContainer GetTerritoryConfigs()
	{
		return territoryConfigs;
	}

	/// <summary>
	/// Maps a player class to its unit through the class's planeName. The result is null when no
	/// unit has that template name.
	/// </summary>
	public virtual UnitConfig FindUnitConfig(PlayerClassConfig playerClass)
	{
		var config = GetUnitConfig(playerClass.planeName);
		return config;
	}


	public Dictionary<string, CloudConfig> GetCloudConfigs()
	{
		return cloudConfigs;
	}

	public CloudConfig GetCloudConfig(short cloudConfigHash)
	{
		return cloudConfigsByHash.GetDefault(cloudConfigHash, null);
	}

	/// <summary>
	/// Ranks are 1-based, so rank 1 reads index 0. Rank 0, a negative rank, a rank past the end of
	/// the list, or a missing list all give null. Example: with 3 badges, rank 3 reads index 2 and
	/// rank 4 gives null.
	/// </summary>
	public string GetRankBadges(int rank)
	{
		--rank;
		if (rankBadges != null && rank >= 0 && rank < rankBadges.Count)
			return rankBadges[rank];
		return null;
	}


	public Dictionary<string, ItemConfig> GetAllItems()
	{
		return registeredItems;
	}

	/// <summary>
	/// Quiet lookup: a missing id gives null without logging.
	/// </summary>
	public ItemConfig GetItemConfig(string itemId)
	{
		return GetItemConfig(itemId, false);
	}
	
	/// <summary>
	/// A null itemId makes TryGetValue throw ArgumentNullException.
	/// </summary>
	public ItemConfig GetItemConfig(string itemId, bool verbose)
	{
		ItemConfig itemConfig;
		if (!registeredItems.TryGetValue(itemId, out itemConfig))
		{
			if (verbose) {
				Jot.Error("No item config of id", itemId);
			}
			return null;
		}

		return registeredItems[itemId];
	}
	
	public SkillConfig GetSkillConfig(string id)
	{
		return registeredSkills.GetDefault(id, null);
	}

	public BuffConfig GetBuffConfig(string id)
	{
		return registeredBuffs.GetDefault(id, null);
	}
	
	public BuffPoolConfig GetBuffPoolConfig(string id)
	{
		return registeredBuffPools.GetDefault(id, null);
	}
	
	public BuffTagConfig GetBuffTagConfig(string id)
	{
		return registeredBuffTags.GetDefault(id, null);
	}

	/// <summary>
	/// Backing field for both GetGlobalConfig and the _globalConfig property; set in pass 0.
	/// </summary>
	protected GlobalConfig globalConfig = null;
	public GlobalConfig GetGlobalConfig()
	{
		return globalConfig;
	}
	/// <summary>
	/// Shared fallback returned for any unmatched branch. GetSteamBranchSettings therefore never
	/// returns null, and every such caller gets this same object.
	/// </summary>
	SteamBranchSettings steamBranchSettingsNull = new SteamBranchSettings();
	public SteamBranchSettings GetSteamBranchSettings(string branch)
	{
		SteamBranchSettings settings = null;
		// Falls back when the branch is null or empty, when the global config is not loaded, or
		// when the config has no entry for the branch.
		if(branch != null && !String.Empty.Equals(branch) &&
		    globalConfig != null &&
		    globalConfig.steamBranchSettings.TryGetValue(branch, out settings))
			return settings;
		else
			return steamBranchSettingsNull;
	}

	public TradeConfig tradeConfig = null;
	public DifficultyConfig difficultyConfig = null;
	PilotScoreConfig pilotScoreConfig = null;

	/// <summary>
	/// Throws on every call.
	/// </summary>
	public TerrainTileConfig GetTerrainTileConfig()
	{
		throw new NotSupportedException("Calling an old XML config method.");
	}

	public PilotScoreConfig GetPilotScoreConfig()
	{
		return pilotScoreConfig;
	}

	public TierConfig GetTierConfig()
	{
		return _tierConfig;
	}

	/// <summary>
	/// Its unlocks array is filled in pass 3.
	/// </summary>
	public ClassUnlocks classUnlocks = new ClassUnlocks();

	public ClassUnlocks GetClassUnlockConfig()
	{
		return classUnlocks;
	}

	/// <summary>
	/// Checks that no tier appears in more than one gun default set, runs Setup on every rule, then
	/// applies the matching set to every loaded unit. A repeated tier is reported but not skipped;
	/// ApplyGunDefaultToUnit uses the first set that lists the tier.
	/// </summary>
	public void ApplyGunDefaultsToUnits()
	{
		HashSet<int> tiersUsed = new HashSet<int>();

		foreach (var gunDefaults in gunDefaultsContainer)
		{
			foreach (var config in gunDefaults.GetTiers())
			{
				if (tiersUsed.Contains(config))
				{
					Jot.Error("Duplicate tier ", config, "in gun defaults", gunDefaults.name);
					Debug.Break();
				}

				tiersUsed.Add(config);
			}

			foreach (var d in gunDefaults.defaults)
			{
				d.Setup();
			}
		}

		foreach (var kv in _unitConfigFromName)
		{
			ApplyGunDefaultToUnit(kv.Key, kv.Value);
		}
	}

	/// <summary>
	/// Picks the first GunDefaults in list order whose tiers include the unit's tier. Example: with
	/// sets listing tiers {1,2} and {3}, a tier 3 unit gets the second set. If nothing matches, it
	/// logs and pauses and leaves the unit's mounts untouched.
	/// </summary>
	private void ApplyGunDefaultToUnit(string name, UnitConfig unitConfig)
	{
		int tier = unitConfig.tier;
		GunDefaults ourDefaults = null;
		foreach (var gunDefaults in gunDefaultsContainer)
		{
			if (gunDefaults.GetTiers().Contains(tier))
			{
				ourDefaults = gunDefaults;
				break;
			}
		}

		if (ourDefaults == null)
		{
			Jot.Error("Could not find gundefaults matching unit", name, "tier", unitConfig.tier);
			Debug.Break();
			return;
		}

		if (unitConfig.gunMounts != null)
		{
			foreach (GunMountConfig gmc in unitConfig.gunMounts)
			{
				ApplyGunDefaults(name, ourDefaults, gmc);
			}
		}
	}

	/// <summary>
	/// Builds a GunMountInfo for the mount, checks every rule against its damage and speed, then
	/// hands the info back through Put. A mount whose gun cannot be resolved is skipped with a log
	/// line.
	/// </summary>
	void ApplyGunDefaults(string unitName, GunDefaults defaults, GunMountConfig gmc)
	{
		GunMountInfo gmi = GunMountInfo.Get(null, gmc, this, GunGroup.Main);
		
		if (gmi.GetGunInfo() == null)
		{
			Jot.Out("Skipping defaults on gun", gmc.mountName, gmc.gunTemplateName);
			return;
		}
		
		foreach (var rule in defaults.defaults)
		{
			// Ranges are half-open: with damageMin 10 and damageMax 20, damage 10 matches and 20
			// does not. A rule that matches on both damage and speed is applied twice with the
			// same values, so the result is the same. A later matching rule can overwrite fields
			// set by an earlier one.
			if (rule.HasDamageCondition && gmi.damage >= rule.damageMin && gmi.damage < rule.damageMax)
			{
				ApplyDefaultConsequence(unitName, rule, gmi, gmc);
			}
			if (rule.HasSpeedCondition && gmi.speed >= rule.speedMin && gmi.speed < rule.speedMax)
			{
				ApplyDefaultConsequence(unitName, rule, gmi, gmc);
			}
		}
		GunMountInfo.Put(gmi);
	}
	
	/// <summary>
	/// Copies onto the mount's defaults only the fields the rule sets. A NaN bullet size, or a null
	/// or empty string, leaves the matching field as it is.
	/// </summary>
	void ApplyDefaultConsequence(string unitName, GunDefault rule, GunMountInfo orig_gmi, GunMountConfig gmc)
	{
		if (orig_gmi == null || orig_gmi.GetGunInfo() == null)
		{
			Jot.Out("Gun not found for", unitName, orig_gmi.mountName, "missing gun:", orig_gmi.gunTemplateName);
			return;
		}

		if (!float.IsNaN(rule.useBulletSize))
		{
			gmc.defaultBulletSize = rule.useBulletSize;
		}
		if(!string.IsNullOrEmpty(rule.usePrefab))
		{
			gmc.defaultPrefab = rule.usePrefab;
		}
		if (!string.IsNullOrEmpty(rule.useHue))
		{
			gmc.defaultHue = rule.useHue;
		}
		if (!string.IsNullOrEmpty(rule.usePalette))
		{
			gmc.defaultPalette = rule.usePalette;
		}
	}
	
	void LoadQuickstart()
	{

	}
	
	/// <summary>
	/// Reads version.bytes from StreamingAssets straight from disk and parses it with
	/// LoadDocFromString. A missing or empty file leaves versionConfig unchanged, and any exception
	/// is logged and swallowed so loading carries on.
	/// </summary>
	void LoadVersion()
	{
		string versionFilepath = Application.streamingAssetsPath + "/version.bytes";
		Jot.Out("Loading Version From", versionFilepath);
		
		if (File.Exists(versionFilepath))
		{
			try
			{
				string versionText = File.ReadAllText(versionFilepath);
				if (string.IsNullOrEmpty (versionText))
					return;
				
				var doc = Config.LoadDocFromString(versionText, versionFilepath);

				ConfigReifier.Reify<VersionConfig>(ref this.versionConfig, doc);
				Jot.Out("Loaded Version", versionConfig.buildId);
				Jot.Out("Commit Hash", versionConfig.commitHash);
			}
			catch(Exception ex)
			{
				Jot.Out("Error loading version", ex);
			}
		}
	}
	
	
	/// <summary>
	/// Coroutine that loads everything in a fixed order. It yields null between stages, which in a
	/// Unity coroutine waits for the next frame, and reports progress from 0.2 up to 1.0. Items in
	/// pass 0 register their gun mounts before units load in pass 2. Gun defaults only load in pass
	/// 4, after the units, so they are applied to all units once the passes finish.
	/// </summary>
	public IEnumerator LoadFreeConfiguration(IProgress<float> progress)
	{
		// Sets up DarkConfig only when no file sources are registered, so sources a caller has
		// already configured are kept.
		if (Config.FileManager.CountSources() == 0)
		{
			DarkConfigLoader.SetupDarkConfig();
		}

		LoadVersion();

		Config.Apply<FeatureFlags>("allocs", ref knownAllocs);
		if (knownAllocs.IsDisabled("hotload"))
		{
			Jot.Out("Disabling hotloading to track allocations better");
			Config.FileManager.IsHotloadingFiles = false;
		}

		Config.Apply("whitelist", ref playerWhitelist);
		Config.Apply("camera", ref cameraConfig);
		Config.Apply("territoryTiles", ref territoryConfigs);
		Config.Apply("groundAssets", ref groundAssetConfigs);

		Config.Apply("trading", ref trading);
		Config.Apply("unitColors", ref unitColors);
		Config.Apply("store", ref storeConfig);
		Config.Apply("ranksBadges", ref rankBadges);
		Config.Apply("quick_chat", ref QuickChatConfigs);
		Config.Apply("namedUnitStates", ref namedUnitStates);
		Config.Apply("cloud_fx", ref CloudFXConfigs);
		Config.Apply("trail_fx", ref TrailFXConfigs);
		Config.Apply("trade", ref tradeConfig);
		Config.Apply("difficulty", ref difficultyConfig);
		Config.Apply("art_replacements", ref ArtReplacementsConfigs);

		LoadQuickstart();

		// The standalone files above count as the first 20 percent.
		progress.Report(0.2f);
		yield return null;

		// After pass p, progress is 0.2 + 0.2 * p, so pass 0 reports 0.2 again and pass 4 reports
		// 1.0. Each pass ends with a frame yield.
		for (int pass = 0; pass < 5; pass++)
		{
			try
			{
				Jot.Out("Config Pass", pass);

				if (pass == 0)
				{
					Config.Apply<GlobalConfig>("global", ref globalConfig);
					Config.Apply<TierConfig>("tierConfig", ref _tierConfig);
					Config.Apply<Dictionary<string, EffectSpec>>("namedEffects", ref _namedEffectSpecs);
					Config.Apply<Dictionary<string, Dictionary<EffectType, float>>>("namedSusceptibilities",
						ref _namedSusceptibilities);

					Config.Apply<InstantEffectConfigContainer>("instantEffects", ref instantEffects);
					Config.Load("statefulEffects", (DocNode doc) =>
					{
						statefulEffects = StatefulEffectHelpers.Load(statefulEffects, doc);
						return true;
					});

					// Maneuvers register themselves as actions here. Items loaded just after
					// register their gun mounts in _gunMountFromId.
					ImportManeuverConfigs();
					
					ImportClouds();
					ImportItems();
				}

				if (pass == 1)
				{
					ImportNamedLootTables();
					ImportNamedSpawnRules();
					ImportGunlist();
				}

				if (pass == 2)
				{
					// gunDefaultsContainer is still empty at this point, so OnLoadUnit skips
					// per-unit gun defaults; they are applied to all units after the passes.
					ImportUnits();

				}

				if (pass == 3)
				{
					Config.Apply<ClassUnlock[]>("unlocks", ref classUnlocks.unlocks);

					// Each run rebuilds terrains and territories from scratch. Entries with a null
					// or empty name are dropped.
					Config.Load("territories", (d) =>
					{
						TerrainConfig[] loadedTerrains = null;
						ConfigReifier.Reify(ref loadedTerrains, d);

						registeredTerrains.Clear();
						registeredTerritories.Clear();
						foreach (TerrainConfig terrain in loadedTerrains)
						{
							if (terrain != null && terrain.name != null && terrain.name != string.Empty)
							{
								RegisterTerrain(terrain.name, terrain);
							}
						}

						return true;
					});
				}

				if (pass == 4)
				{
					Config.Apply<List<GunDefaults>>("gunDefaults", ref gunDefaultsContainer);

					Config.Apply<Dictionary<string, IslandQuestEnemyConfig>>("islandQuestEnemies", ref islandQuestEnemyConfigs);
					Config.Apply<PilotScoreConfig>("pilotScore", ref pilotScoreConfig);
					ImportQuests();
					Config.Apply<Dictionary<string, string>>("unitPaletteTextures", ref unitPaletteTextures);
					Config.Apply<List<LegalNotice>>("legal", ref this.legalNotices);
					Config.Apply("conversations", ref conversationsFile);
					Config.Apply<Dictionary<string, NpcPortraitConfig>>("npcPortraits", ref npcPortraitConfigs);
				}

				progress.Report(0.2f + 0.2f * pass);
			}
			catch (Exception ex)
			{
				// Logs, pauses and rethrows, which ends the coroutine with the exception.
				Jot.Error(ex, ex.StackTrace);
				Debug.Break();
				throw ex;
			}

			yield return null;
		}


		// Error checking.
		foreach (var unitConfig in _unitConfigFromHash.Values)
		{
			// Each unit is validated in its own try, so a failure is logged without stopping the
			// other units.
			try
			{
				ValidateUnitConfigStructure(this, unitConfig);
			}
			catch (System.Exception ex)
			{
				Jot.Error("Error while validating unit config", unitConfig.templateName, ex);
				UnityEngine.Debug.LogException(ex);
				Debug.Break();
			}
		}
		
		// Runs here because gun defaults only arrived in pass 4, after the units had loaded.
		ApplyGunDefaultsToUnits();

		// Triggers the lazy player class load if nothing has asked for a class yet.
		SetupPlayerClassConfigs();

		
		// Skills and buffs load after units and items. A failure in either is logged, pauses and
		// is rethrown.
		try { SetupSkills(); } catch (System.Exception ex) { Jot.Error(ex, ex.StackTrace); Debug.Break(); throw ex; }
		try { SetupBuffs(); } catch (System.Exception ex) { Jot.Error(ex, ex.StackTrace); Debug.Break(); throw ex; }

		
		CheckForNames();
		
		Config.Apply<SoundConfig>("sounds", ref m_sounds);
		
		// Static gun data is set up last, once the global config and the gun types are loaded.
		GunTypeConfig.InitConfigs();
		GunMountInfo.UpdateStatics(GetGlobalConfig());
		
		Jot.Out(InitLoadingSequence.CurrentTimeString(), "Config Loaded");
	}

	SoundConfig m_sounds;
	public SoundConfig GetSoundsConfig()
	{
		return m_sounds;
	}

	/// <summary>
	/// Each run reifies the cloud map, writes each key into its cloud's name, and rebuilds the
	/// by-hash map. On a hash clash the earlier cloud stays and the later one is reported, so the
	/// later cloud can be found by name but not by hash.
	/// </summary>
	void ImportClouds()
	{
        Config.Load("clouds", (DocNode doc) => {
		    ConfigReifier.Reify(ref cloudConfigs, doc);

          	cloudConfigsByHash.Clear();
            foreach (var kvp in cloudConfigs) {
                kvp.Value.name = kvp.Key;
                if (cloudConfigsByHash.ContainsKey(kvp.Value.hash)) {
                    Jot.Error("Conflicting hash values for the two cloud entries", kvp.Key, " and ",
                        cloudConfigsByHash[kvp.Value.hash].name, ".  Open clouds.bytes, add a hashOverride field to the newer entry of the two, with any value between 0 and 32768 that causes this error to go away.");
                } else {
                    cloudConfigsByHash[kvp.Value.hash] = kvp.Value;
                }
            }
			
		    return true;
        });
	}

	/// <summary>
	/// Every child needs a lootTableId; a child without one is reported and skipped. An existing
	/// table with that id is passed to Reify as the target, and the last child with a given id is
	/// the one stored.
	/// </summary>
	void ImportNamedLootTables()
	{
		Config.Load("named_loot_tables", (DocNode d) =>
		{
			foreach (var child in d.Values)
			{
				if (!child.ContainsKey("lootTableId"))
				{
					Jot.Error("No loot table id in named_loot_tables at", d.SourceInformation);
					Debug.Break();
					continue;
				}
				
				string id = child["lootTableId"].StringValue;
				
				var existing = _lootTableFromId.GetDefault(id, null);
				
				ConfigReifier.Reify(ref existing, child);
				
				_lootTableFromId[id] = existing;
			}
			
			return true;
		});
	}

	/// <summary>
	/// Same pattern as ImportNamedLootTables, keyed by spawnRuleId and stored in _spawnRuleDefs.
	/// </summary>
	void ImportNamedSpawnRules()
	{
		Config.Load("named_spawn_rules", (DocNode d) =>
		{
			foreach (var child in d.Values)
			{
				if (!child.ContainsKey("spawnRuleId"))
				{
					Jot.Error("No loot table id in named_loot_tables at", d.SourceInformation);
					Debug.Break();
					continue;
				}
				
				string id = child["spawnRuleId"].StringValue;
				
				var existing = _spawnRuleDefs.GetDefault(id, null);
				
				ConfigReifier.Reify(ref existing, child);
				
				_spawnRuleDefs[id] = existing;
			}
			
			return true;
		});
	}

	/// <summary>
	/// For each entry under gunTypes, a gun already registered under that name is first removed
	/// from both gun maps, then reified into and registered again. This keeps a changed hash from
	/// leaving the old hash key pointing at the gun.
	/// </summary>
	void ImportGunlist()
	{
		Config.Load("gunlist", (DocNode d) =>
		{
			foreach (var child in d["gunTypes"].Values)
			{
				string name = child["name"].StringValue;
				GunTypeConfig existingGunType = null;
				if (_gunTypeFromName.TryGetValue(name, out existingGunType))
				{
					DeregisterGunConfig(existingGunType);
				}


				// existingGunType is null when the name is new, so Reify receives no earlier
				// object.
				ConfigReifier.Reify(ref existingGunType, child);
				RegisterGunConfig(existingGunType, d.SourceInformation);
			}

			return true;
		});
	}



	void ImportItems()
	{
		List<string> itemFiles = Config.FileManager.GetFilesByGlob("Items/**");
		foreach (string itemFile in itemFiles)
		{
			// Copied to a local so each lambda captures its own file name.
			string thisItemFile = itemFile;
			Config.Load(thisItemFile, (doc) => OnLoadItems(doc, thisItemFile));
		}
	}
	
	/// <summary>
	/// For each child, the mounts of any earlier item with that id are unregistered, then the item
	/// is reified into that object and PostReify runs. Unless it is hidden pre-release content, the
	/// item's mounts and the item are registered. Health and Energy items also go into the
	/// Consumable bucket, and spawn hashes are recorded under the item's tag.
	/// </summary>
	bool OnLoadItems(DocNode d, string filename)
	{
		bool doesShowPreRelease = IsShowingPreleaseContent();
		foreach (var child in d.Values)
		{
			string itemID = child["id"].StringValue;
			
			ItemConfig existingItemConfig;
			
			if (registeredItems.TryGetValue(itemID, out existingItemConfig))
			{
				UnimportGuns(existingItemConfig);
			}
			
			ConfigReifier.Reify(ref existingItemConfig, child);
			existingItemConfig.PostReify(this);
			
			// IsShowingPreleaseContent returns false, so every preRelease item stops here, after
			// PostReify but before any registration.
			if (!doesShowPreRelease && existingItemConfig.preRelease)
			{
				continue;
			}
			
			ImportGuns(existingItemConfig);
			RegisterItem(existingItemConfig);
			
			if (existingItemConfig.slot == EquipmentSlot.Health || existingItemConfig.slot == EquipmentSlot.Energy)
			{
				RegisterItemInTierSlot(existingItemConfig, existingItemConfig.tier, EquipmentSlot.Consumable);
			}
			if (!String.IsNullOrEmpty(existingItemConfig.tag))
			{
				// The tag's current set, or null, is passed in. A non-null set after the call is
				// stored only when the map had none, since a set taken from the map is already in
				// it.
				HashSet<int> spawnHashes = itemTagsToUnitSpawnHashes.GetDefault(existingItemConfig.tag, null);
				bool spawnNew = spawnHashes == null;
				
				existingItemConfig.GatherUnitSpawnHashes(ref spawnHashes);
				
				if (spawnHashes != null)
				{
					if (spawnNew) itemTagsToUnitSpawnHashes[existingItemConfig.tag] = spawnHashes;
				}
				
				HashSet<int> hashes = itemTagsToCloudSpawnHashes.GetDefault(existingItemConfig.tag, null);
				bool castNew = hashes == null;
				
				existingItemConfig.GatherCloudSpawnHashes(ref hashes);
				
				if (hashes != null)
				{
					if (castNew) itemTagsToCloudSpawnHashes[existingItemConfig.tag] = hashes;
				}
			}
		}
		
		return true;
	}
	
	public Dictionary<string, HashSet<int>> itemTagsToUnitSpawnHashes = new Dictionary<string, HashSet<int>>();
	public Dictionary<string, HashSet<int>> itemTagsToCloudSpawnHashes = new Dictionary<string, HashSet<int>>();
	
	void ImportUnits()
	{
		List<string> fileNames = Config.FileManager.GetFilesByGlob("Units/**");
		foreach (string unitFileName in fileNames)
		{
			string thisUnitFileName = unitFileName;
			Config.Load(thisUnitFileName,
				(DocNode d) => OnLoadUnit(d, thisUnitFileName)
			);
		}

		Config.FileManager.OnHotloadFile += (string f) =>
		{
			// Units already known by templateName are skipped, because their files already have a
			// callback.
			if (!f.StartsWith("Units/"))
				return;
			DocNode topNode = Config.Load(f);
			if (!topNode.ContainsKey("templateName"))
			{
				Jot.Error("Unit config has no templateName", f);
				Debug.Break();
				return;
			}
			string unitName = topNode["templateName"].StringValue;
			if (_unitConfigFromName.ContainsKey(unitName))
				return; // already loaded
			Jot.Out("Adding new unit", f);
			
			Config.Load(f, (DocNode d) => OnLoadUnit(d, f));
		};
	}

	/// <summary>
	/// Returns false, with the maps untouched, on a missing templateName, a parse error or a null
	/// result. Otherwise it unregisters the earlier unit's gun types and reifies into that earlier
	/// object. It reports name or hash clashes with a different object, stores the unit under both
	/// keys with the last one winning, registers its gun types and calls localOnLoaded.
	/// </summary>
	bool OnLoadUnit(DocNode d, string unitFile)
	{
		if (!d.ContainsKey("templateName") )
		{
			Jot.Error("No templateName in unit file", unitFile);
			return false;
		}
		
		string unitName = d["templateName"].StringValue;
		
		UnitConfig unitConfig;
		if (_unitConfigFromName.TryGetValue(unitName, out unitConfig))
		{
			// Gun types are removed before reifying, so entries under names or hashes that the
			// reload changes are cleared before the new values are registered.
			UnimportGuns(unitConfig);
		}
		
		
		try
		{
			ConfigReifier.Reify(ref unitConfig, d);
		}
		catch (ParseException ex)
		{
			Jot.Error(ex);
			return false;
		}

		
		if (unitConfig == null)
		{
			Jot.Error("Null unit parsed from unit file", unitFile);
			return false;
		}
		
		short hash = unitConfig.hash;
		if (_unitConfigFromName.ContainsKey(unitName) && !ReferenceEquals(_unitConfigFromName[unitName], unitConfig))
		{
			Jot.Error("Already have unitConfig named", unitConfig.templateName, "in unitConfig dictionary:", _unitConfigFromHash[unitConfig.hash].templateName, ".  Found while processing file", unitFile);
			Debug.Break();
		}
		if (_unitConfigFromHash.ContainsKey(hash) && !ReferenceEquals(_unitConfigFromHash[hash], unitConfig))
		{
			Jot.Error("Already have unitConfig hash of", unitConfig.templateName, "in unitConfig dictionary:", _unitConfigFromHash[unitConfig.hash].templateName, ".  Set a non-conflicting hash on the unit with hashOverride: 1234 (use a different number than 1234, try different numbers until this warning goes away). Found while processing file", unitFile);
			Debug.Break();
		}
		
		_unitConfigFromHash[unitConfig.hash] = unitConfig;
		_unitConfigFromName[unitName] = unitConfig;
		
		ImportGuns(unitConfig, d.SourceInformation);
		
		// Gun defaults are applied per unit only once they have loaded. During the first load they
		// arrive later, and ApplyGunDefaultsToUnits covers all units.
		if (gunDefaultsContainer != null && gunDefaultsContainer.Count > 0)
			ApplyGunDefaultToUnit(unitConfig.templateName, unitConfig);
		
		unitConfig.localOnLoaded(this);

		return true;
	}

	/// <summary>
	/// Registers each gun type declared on the unit, passing the file's source information for
	/// error messages.
	/// </summary>
	private void ImportGuns(UnitConfig unitConfig, string sourceInfo)
	{
		// if they are null all fine and dandy
		if (unitConfig.gunTypes == null)
			return;

		foreach (GunTypeConfig gunType in unitConfig.gunTypes)
		{
			RegisterGunConfig(gunType, sourceInfo);
		}
	}
	
	private void UnimportGuns(UnitConfig unitConfig)
	{
		// if they are null all fine and dandy
		if (unitConfig.gunTypes == null)
			return;
		
		foreach (GunTypeConfig gunType in unitConfig.gunTypes)
		{
			DeregisterGunConfig(gunType);
		}
	}

	/// <summary>
	/// Shared scratch list for GatherGuns, cleared on each use, so the gun import methods that use
	/// it must not be nested.
	/// </summary>
	List<GunMountConfig> gunCache = new List<GunMountConfig>();
	
	/// <summary>
	/// Registers every mount the item carries by mountId. A zero mountId, or a clash with a
	/// different mount object, is reported, but the mount is still stored, so the newest mount
	/// holds the id.
	/// </summary>
	private void ImportGuns(ItemConfig item)
	{
		gunCache.Clear();
		item.GatherGuns(ref gunCache);

		for (int i = 0, n = gunCache.Count; i < n; ++i)
		{
			GunMountConfig gunMount = gunCache[i];
			
			if (gunMount.mountId == 0)
			{
				Jot.Error("gunMount", gunMount.mountName, "on item", item.id, "missing mountId");
				Debug.Break();
			}
			if (_gunMountFromId.ContainsKey(gunMount.mountId) && ! ReferenceEquals(_gunMountFromId[gunMount.mountId], gunMount))
			{
				Jot.Error("Already have mount id of", gunMount.mountId, ".  The two mounts ", gunMount.mountName, "and",
					_gunMountFromId[gunMount.mountId].mountName, "have conflicty names.  Assign a mountIdOverride to one of these two gun mounts with a number between 0 and 65535.",
					"(New mount via item", item.id, ")");
				Debug.Break();
			}
			_gunMountFromId[gunMount.mountId] = gunMount;
		}
	}
	
	/// <summary>
	/// Removes every mountId the item carries, whatever object is currently stored under it.
	/// </summary>
	private void UnimportGuns(ItemConfig item)
	{
		gunCache.Clear();
		item.GatherGuns(ref gunCache);
		
		for (int i = 0, n = gunCache.Count; i < n; ++i)
		{
			_gunMountFromId.Remove(gunCache[i].mountId);
		}
	}
	
	/// <summary>
	/// Same checks as the item overload. The ternary acts as a plain &amp;&amp; of its two
	/// conditions.
	/// </summary>
	private void ImportGuns(SkillConfig skill)
	{
		gunCache.Clear();
		skill.GatherGuns(ref gunCache);
		
		for (int i = 0, n = gunCache.Count; i < n; ++i)
		{
			GunMountConfig gunMount = gunCache[i];
			
			if (gunMount.mountId == 0)
			{
				Jot.Error("gunMount", gunMount.mountName, "on skill", skill.id, "missing mountId");
				Debug.Break();
			}
			if (_gunMountFromId.ContainsKey(gunMount.mountId) ? !ReferenceEquals(_gunMountFromId[gunMount.mountId], gunMount) : false)
			{
				Jot.Error("Already have mount id of", gunMount.mountId, ".  The two mounts ", gunMount.mountName, "and",
					_gunMountFromId[gunMount.mountId].mountName, "have conflicty names.  Assign a mountIdOverride to one of these two gun mounts with a number between 0 and 65535.",
					"(New mount via skill", skill.id, ")");
				Debug.Break();
			}
			_gunMountFromId[gunMount.mountId] = gunMount;
		}
	}

	private void UnimportGuns(SkillConfig skill)
	{
		gunCache.Clear();
		skill.GatherGuns(ref gunCache);

		for (int i = 0, n = gunCache.Count; i < n; ++i)
		{
			_gunMountFromId.Remove(gunCache[i].mountId);
		}
	}

	void CheckForNames()
	{
	}

	
	/// <summary>
	/// The first gun type that claims an option code keeps it; later ones only log a warning.
	/// </summary>
	void RegisterGunOption(string optionCode, GunTypeConfig info)
	{
		if (registeredGunOptions.ContainsKey(optionCode))
		{
			Utils.LogWarning("Multiple GunTypeConfigs with option code '" + optionCode + "' were found");
			return;
		}
		registeredGunOptions.Add(optionCode, info);
	}


	/// <summary>
	/// The first terrain with a given name wins. The territories of a rejected duplicate are not
	/// added.
	/// </summary>
	void RegisterTerrain(string terrainName, TerrainConfig terrain)
	{
		if (registeredTerrains.ContainsKey(terrainName))
		{
			Utils.LogWarning("Multiple TerrainConfigs with name '" + terrainName + "' were found");
			return;
		}
		registeredTerrains.Add(terrainName, terrain);
		
		if (terrain.territories != null)
		{
			foreach (var t in terrain.territories)
			{
				RegisterTerritory(t.name);
			}
		}
	}
	
	/// <summary>
	/// A linear Contains check keeps the list free of repeats, in first-seen order.
	/// </summary>
	void RegisterTerritory(string territoryName)
	{
		if (registeredTerritories.Contains(territoryName))
			return;
		
		registeredTerritories.Add(territoryName);
	}
	
	/// <summary>
	/// Creates the inner map for a unit on first use. A second rule for the same unit and territory
	/// is warned about and dropped.
	/// </summary>
	void RegisterBossSpawnRule(string territoryName, SpawnRule spawnRule, Dictionary<string, Dictionary<string, SpawnRule>> ruleContainer)
	{
		if (!ruleContainer.ContainsKey(spawnRule.unitName))
		{
			ruleContainer.Add(spawnRule.unitName, new Dictionary<string, SpawnRule>());
		}
		Dictionary<string, SpawnRule> spawnRulesByTerrain = ruleContainer[spawnRule.unitName];
		if (spawnRulesByTerrain.ContainsKey(territoryName))
		{
			Utils.LogWarning("Multiple registeredSpawnRules with terrain '" + territoryName + "' and unit '" + spawnRule.unitName + "' were found");
			return;
		}
		spawnRulesByTerrain.Add(territoryName, spawnRule);
	}

	/// <summary>
	/// Registering the same object again under its id does nothing, so reloading an item does not
	/// add it to its bucket a second time. A different object with the same id is reported and
	/// ignored. The item's tag is also added to extraTags, creating the set when needed.
	/// </summary>
	void RegisterItem(ItemConfig item)
	{
		ItemConfig existingItem = registeredItems.GetDefault(item.id, null);

		if (existingItem != null)
		{
			if (!ReferenceEquals(existingItem, item))
			{
				Jot.Error("Multiple items with id", item.id, "were found");
				Debug.Break();
			}
			return;
		}

		if (!string.IsNullOrEmpty(item.tag))
		{
			if (item.extraTags == null)
				item.extraTags = new TagSet();
			item.extraTags.Add(Tag.Create(item.tag));
		}

		registeredItems.Add(item.id, item);
		
		RegisterItemInTierSlot(item, item.tier, item.slot);
	}
	
	/// <summary>
	/// Creates slot and tier buckets on demand. The list accepts repeats.
	/// </summary>
	void RegisterItemInTierSlot(ItemConfig item, int tier, EquipmentSlot slot)
	{
		if (!registeredBucketedItems.ContainsKey(slot))
		{
			registeredBucketedItems.Add(slot, new Dictionary<int, List<ItemConfig>>());
		}
		Dictionary<int, List<ItemConfig>> itemMap = registeredBucketedItems[slot];
		
		if (!itemMap.ContainsKey(tier))
		{
			itemMap.Add(tier, new List<ItemConfig>());
		}
		List<ItemConfig> items = itemMap[tier];
		
		items.Add(item);
	}

	/// <summary>
	/// Clears the skills and unregisters their mounts, then registers callbacks for the skills and
	/// skillTree files. The skills callback repeats the clearing for later runs and carries the
	/// previous objects over by id, so each one is unregistered and passed to Reify as the target.
	/// Two skills with the same id make Add throw ArgumentException.
	/// </summary>
	void SetupSkills()
	{
		foreach( SkillConfig s in this.skillConfigs)
			UnimportGuns(s);
		
		skillConfigs.Clear();
		registeredSkills.Clear();

		Config.Load("skills",
		             (d) => {
            foreach (SkillConfig s in skillConfigs)
              UnimportGuns(s);
            var previousSkills = new Dictionary<string, SkillConfig>(registeredSkills);
            skillConfigs.Clear();
            registeredSkills.Clear();
            foreach (var child in d.Values) {
              string skillID = child["id"].StringValue;
              SkillConfig c = new SkillConfig();
              // TryGetValue replaces c with the earlier skill, or with null when the id is new.
              if (previousSkills.TryGetValue(skillID, out c))
              {
                UnimportGuns(c);
              }
              ConfigReifier.Reify(ref c, child, ConfigOptions.AllowExtraFields);
              ImportGuns(c);

              skillConfigs.Add(c);
              registeredSkills.Add(c.id, c);
            }
			
		    return true;
        } );

		Config.Load("skillTree", (d) => {
		    // Each run starts from a new SkillTreeConfig rather than the previous one.
		    skillTreeConfig = new SkillTreeConfig();
		    ConfigReifier.Reify(ref skillTreeConfig, d, ConfigOptions.AllowExtraFields);
			
		    return true;
        });
	}
	
	/// <summary>
	/// Loads three files the same way: each callback clears its list and map, then reifies a new
	/// object per child. Nothing carries over between runs, and a repeated id makes Add throw
	/// ArgumentException.
	/// </summary>
	void SetupBuffs()
	{
		buffConfigs.Clear();
		registeredBuffs.Clear();
		Config.Load("buffs",
		             (d) => {
            buffConfigs.Clear();
            registeredBuffs.Clear();
            foreach (var child in d.Values) {
              BuffConfig c = new BuffConfig();
              ConfigReifier.Reify(ref c, child, ConfigOptions.AllowExtraFields);

              buffConfigs.Add(c);
              registeredBuffs.Add(c.id, c);
            }
			
		    return true;
        });
		
		buffPoolConfigs.Clear();
		registeredBuffPools.Clear();
		Config.Load("buffPools",
		             (d) => {
            buffPoolConfigs.Clear();
            registeredBuffPools.Clear();
            foreach (var child in d.Values) {
              BuffPoolConfig c = new BuffPoolConfig();
              ConfigReifier.Reify(ref c, child, ConfigOptions.AllowExtraFields);

              buffPoolConfigs.Add(c);
              registeredBuffPools.Add(c.id, c);
            }
			
		    return true;
        });

		buffTagConfigs.Clear();
		registeredBuffTags.Clear();
		Config.Load("buffTags",
		             (d) => {
            buffTagConfigs.Clear();
            registeredBuffTags.Clear();
            foreach (var child in d.Values) {
              BuffTagConfig c = new BuffTagConfig();
              ConfigReifier.Reify(ref c, child, ConfigOptions.AllowExtraFields);

              buffTagConfigs.Add(c);
              registeredBuffTags.Add(c.id, c);
            }
			
		    return true;
        });
	}
	

	void ImportQuests()
	{
		questConfigDocs.Clear();

		List<string> fileNames = Config.FileManager.GetFilesByGlob("Quests/**");
		foreach (string quest_group_to_import_fn in fileNames)
		{
			List<string> fileQuestIds = new List<string>();
			Config.Load(quest_group_to_import_fn, (DocNode d) =>
			{
				foreach (var oldId in fileQuestIds)
					questConfigDocs.Remove(oldId);
				fileQuestIds.Clear();
				foreach (var child in d.Values)
				{
					string id = child["id"].StringValue;
					questConfigDocs.Add(id, child);
					fileQuestIds.Add(id);
				}
				return true;
			});
		}

		questConfigs.Clear();
		foreach (var q in questConfigDocs)
		{
			ProcessQuest(q.Value);
		}

		Config.Apply<List<QuestGiverConfig>>("questGivers", ref questGiverConfigs);
		foreach (var gc in questGiverConfigs)
		{
			RegisterQuestGiver(gc);
		}

		Config.Apply<Dictionary<string, float>>("questRewardVagueCategories", ref questRewardVagueCategories);
	}

	/// <summary>
	/// A parse failure logs and returns false, and that quest ends up in neither the list nor the
	/// map.
	/// </summary>
	bool ProcessQuest(DocNode qdoc)
	{
		QuestConfig q = new QuestConfig();
		try
		{
			ConfigReifier.Reify(ref q, qdoc, ConfigOptions.AllowExtraFields);
		}
		catch (ParseException ex)
		{
			Jot.Error(ex);
			return false;
		}
		questConfigs.Add(q);
		RegisterQuest(q);
		return true;

	}

	void RegisterQuest(QuestConfig questConfig)
	{
		registeredQuestConfigs.Add(questConfig.id, questConfig);
	}

	void RegisterQuestGiver(QuestGiverConfig questGiverConfig)
	{
		registeredQuestGiverConfigs.Add(questGiverConfig.id, questGiverConfig);
	}

	/// <summary>
	/// Removes the quest from every quest collection and records its id, so
	/// IsFilteredOutQuestConfig can still answer after the data is gone.
	/// </summary>
	public void FilterOutQuestConfig(QuestConfig config)
	{
		questConfigDocs.Remove(config.id);
		questConfigs.Remove(config);
		registeredQuestConfigs.Remove(config.id);
		filteredQuestConfigs.Add(config.id);
	}

	public bool IsFilteredOutQuestConfig(string id)
	{
		return filteredQuestConfigs.Contains(id);
	}

	List<string> filteredQuestConfigs = new List<string>();
	
	public Dictionary<string, GunTypeConfig> GetGunOptions()
	{
		return registeredGunOptions;
	}
	
	public Dictionary<string, TerrainConfig> GetTerrains()
	{
		return registeredTerrains;
	}

	public SpawnRuleDef GetSpawnRuleDef(string spawnRuleId)
	{
		return _spawnRuleDefs.GetDefault(spawnRuleId, null);
	}
	
	public List<SpawnRule> GetSpawnRulesForUnit(string unitName)
	{
		return _spawnRulesByName.GetDefault(unitName, null);
	}
	
	/// <summary>
	/// Only "finalBoss" and "basic" are accepted. Any other string, including null, throws
	/// ArgumentException.
	/// </summary>
	public Dictionary<string, Dictionary<string, SpawnRule>> GetSpawnRules(string spawnType)
	{
		if (spawnType == "finalBoss")
			return registeredFinalBossSpawnRulesByBossName;
		if (spawnType == "basic")
			return registeredNonBossSpawnRulesByTerritory;
		else
			throw new System.ArgumentException("Sorry, \"" + spawnType  + "\" is not a valid spawn type.");
	}
	
	public Dictionary<EquipmentSlot, Dictionary<int, List<ItemConfig>>> GetBucketedItemConfigs()
	{
		return registeredBucketedItems;
	}

	/// <summary>
	/// A missing name, or a hash held by another object, is reported, but the gun is still stored
	/// under both keys, so the newest registration wins. A non-empty optionCode is also passed to
	/// RegisterGunOption.
	/// </summary>
	void RegisterGunConfig(GunTypeConfig gunConfig, string sourceInfo)
	{
		GunTypeConfig b = gunConfig;
		
		if (string.IsNullOrEmpty(gunConfig.name))
		{
			Jot.Error("unnamed gunTypeConfig", sourceInfo);
			Debug.Break();
		}
		
		if (_gunTypeFromHash.ContainsKey(b.hash) && (ReferenceEquals(_gunTypeFromHash[b.hash], b) == false))
		{
			Jot.Out("id", b.GetHashCode(), _gunTypeFromHash[b.hash].GetHashCode());
			Jot.Error("Already have gun hash of " + b.name + " " + b.hash +
				" in guntypehash dictionary: " + _gunTypeFromHash[b.hash].name + ". Use hashOverride on one of these guns");
			Debug.Break();
		}
		_gunTypeFromHash[b.hash] = b;
		_gunTypeFromName[b.name] = b;

		if (gunConfig.optionCode != null && gunConfig.optionCode != string.Empty)
		    RegisterGunOption(gunConfig.optionCode, gunConfig);
	}
	
	/// <summary>
	/// Removes each map entry only if it still holds this object, so a newer gun that took the same
	/// name or hash stays registered. The indexers throw KeyNotFoundException if the gun is missing
	/// from either map.
	/// </summary>
	void DeregisterGunConfig(GunTypeConfig gunConfig)
	{
		if (ReferenceEquals(_gunTypeFromHash[gunConfig.hash], gunConfig))
		{
			_gunTypeFromHash.Remove(gunConfig.hash);
		}
		if (ReferenceEquals(_gunTypeFromName[gunConfig.name], gunConfig))
		{
			_gunTypeFromName.Remove(gunConfig.name);
		}
	}

	/// <summary>
	/// Keeps a running total per size and stores it in each entry as cumulativeRate. Example: rates
	/// 3 then 5 give cumulative values 3 and 8, with a total of 8.
	/// </summary>
	void RegisterScatter(ScatterConfig sc)
	{
		if (!scatterSets.ContainsKey(sc.size))
			scatterSets[sc.size] = new ScatterConfigSet();
		ScatterConfigSet set = scatterSets[sc.size];
		set.totalRate += sc.rate;
		sc.cumulativeRate = set.totalRate;
		set.entries.Add(sc);
	}
	
	/// <summary>
	/// Picks an entry by variation modulo the total rate. With cumulative values 3 and 8, variation
	/// 10 gives 10 % 8 = 2, which is under 3, so the first entry; variation 5 gives 5, so the
	/// second. An unknown size or a zero total gives null.
	/// </summary>
	public string GetTerrainScatter(string size, int variation)
	{
		if (!scatterSets.ContainsKey(size))
			return null;
		ScatterConfigSet set = scatterSets[size];
		if (set.totalRate == 0)
			return null;
		int v = variation % set.totalRate;
		foreach (ScatterConfig sc in set.entries)
		{
			if (v < sc.cumulativeRate)
				return sc.name;
		}
		Utils.LogWarning(string.Format("Something odd in terrain scatter; totalRate {0}, variation {1}, n {2}", set.totalRate, variation, v));
		return null;
	}

	/// <summary>
	/// Called once per unit at the end of LoadFreeConfiguration; the body is empty.
	/// </summary>
	void ValidateUnitConfigStructure(SBConfig wholeConfig, UnitConfig config)
	{
	}
	
	/// <summary>
	/// Fixed list of stat ids; additionSafeStatIDs below is a subset of it.
	/// </summary>
	static readonly public string[] allStatIDs = new string[] 
	{ 
		"gunDamageMod", 
		"gunRangeMod", 
		"gunCooldownMod", 
		"gunAmmoMod", 
		"gunRateOfFireMod", 
		"gunBulletSpeedMod", 
		
		"mainGunDamageMod", 
		"maxHitPoints", 
		"healthRegenRate", 
		"maxEnergyPoints", 
		"energyRegenRate", 
		"minSpeed", 
		"maxSpeed", 
		"maxTurnRate", 
		"superspeedFactor", 
		"xpMod", 
		"damageReceivedMod", 
		"bashDamageMod",
		"energyCostMod",
		"maneuverEnergyCostMod",
		"secondaryEnergyCostMod",

		"cameraZoomMod",
		"vortexSizeMod",
		"cloudRadiusMod",
		"cloudLifetimeMod",
		
		"spawnHealthMod",
		"spawnDamageMod",
		"spawnRangeMod",
		"spawnCooldownMod",
		"spawnTurnRateMod",

		"secondaryDamageMod",
		"secondaryCooldownMod",

		"LightningSusceptibility",
		"LightningDamage",
		"LightningAmount",
		"WaterSusceptibility",
		"WaterDamage",
		"WaterAmount",
		"BurnSusceptibility",
		"BurnDamage",
		"BurnAmount",
		"PoisonSusceptibility",
		"PoisonDamage",
		"PoisonAmount",
		"SlowSusceptibility",
		"SlowDamage",
		"SlowAmount",
	};

	/// <summary>
	/// Every entry here also appears in allStatIDs.
	/// </summary>
	static readonly public string[] additionSafeStatIDs = new string[]
	{
		"maxHitPoints",
		"healthRegenRate", 
		"maxEnergyPoints", 
		"energyRegenRate", 
		"minSpeed", 
		"maxSpeed", 
		"maxTurnRate", 
	};

	/// <summary>
	/// Maps hue and palette names to byte indices from the gradientNames file, which
	/// GetGradientNames loads.
	/// </summary>
	public class GradientNames
	{
		Dictionary<string, byte> hues;
		Dictionary<string, byte> palettes;
		Dictionary<string, byte> colorblind_hues;

		/// <summary>
		/// Reads colorblind_hues or hues depending on the flag. An unknown name is logged, pauses,
		/// and gives 0.
		/// </summary>
		public byte HueFromName(string name, bool colorblind = false)
		{
			byte i = 0;
			if (colorblind)
			{
				if (!colorblind_hues.TryGetValue(name, out i))
				{
					Jot.Error("No colorblind_hue named " + name + ", check Assets/Resources/Configs/gradientNames.bytes");
					Debug.Break();
				}
			}
			else
			{
				if (!hues.TryGetValue(name, out i))
				{
					Jot.Error("No hue named " + name + ", check Assets/Resources/Configs/gradientNames.bytes");
					Debug.Break();
				}
			}
			return i;
		}

		/// <summary>
		/// Reads palettes for either flag value. An unknown name logs, pauses and gives 0.
		/// </summary>
		public byte PaletteFromName(string name, bool colorblind = false)
		{
			byte i = 0;
			if (!palettes.TryGetValue(name, out i))
			{
				Jot.Error("No palette named " + name + ", check Assets/Resources/Configs/gradientNames.bytes");
				Debug.Break();
			}
			return i;
		}
	}

	/// <summary>
	/// Because IsPreReleaseContentRestricted returns true, this returns false whatever the player
	/// preference is.
	/// </summary>
	public static bool IsShowingPreleaseContent()
	{
		bool doesShowPrereleasePref = ClientPreferences.DoesShowPreReleaseNow();
		return false == IsPreReleaseContentRestricted(doesShowPrereleasePref);
	}
	
	// Checks to see if it is ok for the player to enable the toggle
	public static bool IsPrereleaseOptionAvailable()
	{
		return false;
	}
	
	/// <summary>
	/// Ignores its argument and returns true.
	/// </summary>
	public static bool IsPreReleaseContentRestricted(bool doesShowPrereleasePref)
	{
		return true;
	}


	/// <summary>
	/// Searches every class's variants for one whose unlockItemId matches and returns the first
	/// found, in dictionary order. It does not trigger the lazy class load, so before classes are
	/// loaded it returns false with both outputs null.
	/// </summary>
	public bool TryToFindPlaneVariantThatUnlocksWith(string item, out PlayerClassConfig playerClass, out VariantConfig variant)
	{
		if (playerClassConfigs != null)
		{
			foreach (var pair in playerClassConfigs.configsByStringId)
			{
				if (pair.Value != null && pair.Value.variants != null)
				{
					foreach (var v in pair.Value.variants)
					{
						if (v!= null && v.unlockItemId == item)
						{
							playerClass = pair.Value;
							variant = v;
							return true;
						}
					}
				}
			}
		}
		
		playerClass = null;
		variant = null;
		return false;

	}
}
