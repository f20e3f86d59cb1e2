/*
 * Holds a pilot's progression (level, xp, history and several skill loadouts) and turns the
 * selected loadout into stat modifiers, gun-mount fire masks, equip permissions and triggered
 * actions for whatever UnitScript it is assigned to. Skill evaluation is lazy: changes set
 * activeSkillsDirty, and each query first calls UpdateActiveSkillsIfDirty, which rebuilds passive
 * mods, triggers and volatile critical points from the skill configs held by SBConfig. Volatile
 * conditions are judged against a snapshot in the lastVolatile fields, which UpdateVolatileState
 * refreshes, wiping the unit's cached stat mods only when a change could flip a condition.
 * Triggered effects sit in time-stamped lists pruned by CleanupTriggeredStatMods, and OnTrigger
 * runs them locally and then reports them over the network according to the unit's role. SaveInto
 * and LoadFrom map the persistent part to a storage record.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;
using VeldeNia.Common;
using Object = System.Object;

public class Pilot : IStatModifierProvider, Backend.IStorableCharacter
{
    /// <summary>
    /// One entry in the pilot's history list. LevelUp entries store the new level in dataInt,
    /// PilotXpRecord entries store an xp amount there, and Start entries use neither data field.
    /// </summary>
    public class PilotHistoryItem {
        public DateTime date;
        public PilotHistoryType type;
        public string dataString;
        public int dataInt;
    }
    public enum PilotHistoryType {
        Start,
        LevelUp,
        PilotXpRecord,
    }
    /// <summary>
    /// Plane data read by CheckConditionMatch: planeClass and level feed plane conditions, and
    /// playerClassConfig filters which equipped items count for item conditions.
    /// </summary>
    public interface IPlaneRecord {
        string planeClass { get; }
        PlayerClassConfig playerClassConfig { get; }
        int level { get; }
    }
    /// <summary>
    /// Account-wide data: GetNumSkillLoadoutSlots limits the loadout list in UpdateAfterPersisting,
    /// and GetHighestLevelReached feeds classLevelReached group requirements; a null instance
    /// counts as one slot and level 0.
    /// </summary>
    public interface IPlayerData {
        int GetHighestLevelReached(string planeClass);
        int GetNumSkillLoadoutSlots();
    }
    /// <summary>
    /// Ordered log of pilot events; LevelUp appends to it, and InitHistory and TrackPilotXPGained
    /// work to keep a single best PilotXpRecord in it.
    /// </summary>
    public List<PilotHistoryItem> history = new List<PilotHistoryItem>();

    public Portrait portrait;

    public string characterId;
    private GeneralID accountId;

    /// <summary>
    /// Copied by CloneForMirror and persisted by SaveInto and LoadFrom; no other method of this
    /// class reads or changes these two values.
    /// </summary>
    public ObscuredInt xpOfLastCurrencyUpdate;
    public ObscuredInt currencyGainedViaXp;

    /// <summary>
    /// ObscuredInt comes from the imported anti-cheat library and converts implicitly to and from
    /// int, so the public xp and level getters return plain ints.
    /// </summary>
    private ObscuredInt _xp;
    private ObscuredInt _level;

    /// <summary>
    /// Null until AssignUnitScript runs; UpdateActiveSkills, RefreshSkills, HandleActiveTrigger and
    /// OnTrigger return early while it is null.
    /// </summary>
    private UnitScript currentUnitScript;
    private IPlaneRecord currentPlaneRecord;
    private IPlayerData currentPlayerData;
    /// <summary>
    /// Each dictionary maps a skill id to its level; the skills getter adds an empty loadout if the
    /// list is empty, so index 0 always exists after any read of skills.
    /// </summary>
    public List<Dictionary<string, int>> skillLoadouts = new List<Dictionary<string, int>>();

    /// <summary>
    /// When set, GetSkillChangeError skips the group-swap and point-cost checks for raising a
    /// skill, though the group requirement and max-level checks still apply.
    /// </summary>
    public bool cheat;
    private int _skillLoadoutIndex;

    /// <summary>
    /// Levels set by SetStatModLevels and returned by GetLevelBySource for stat mods whose
    /// levelingSource is Plane, Pilot or NearbyPlayers.
    /// </summary>
    private int statModLevel_plane;
    private int statModLevel_pilot;
    private int statModLevel_nearbyPlayers;

    /// <summary>
    /// Starts true so the first stat, gun or equip query builds the active skill data.
    /// </summary>
    private bool activeSkillsDirty = true;
    /// <summary>
    /// Ids and configs of skills that had at least one passive or action-bearing trigger pass its
    /// conditions in the last rebuild.
    /// </summary>
    private HashSet<string> activeSkillIds = new HashSet<string>();
    private HashSet<SkillConfig> activeSkills = new HashSet<SkillConfig>();
    /// <summary>
    /// Passive stat mods grouped by stat name; volatile conditions are kept with each entry and
    /// checked at query time, not during the rebuild.
    /// </summary>
    private Dictionary<string, List<ActiveStatMod>> activeStatMods = new Dictionary<string, List<ActiveStatMod>>();
    /// <summary>
    /// Cached total from GetSkillPointsUsed for the selected loadout, refreshed by
    /// UpdateSkillPointsUsed.
    /// </summary>
    private int _skillPointsUsed;
    /// <summary>
    /// Set during the rebuild when any active volatile condition reads superspeed, firing or
    /// maneuvering; UpdateVolatileState compares those three states only while their flag is set.
    /// </summary>
    private bool volatileCriticalSuperspeed;
    private bool volatileCriticalFiringMainGun;
    private bool volatileCriticalManeuvering;
    /// <summary>
    /// Distinct health, energy and nearby-player thresholds from active volatile conditions;
    /// UpdateVolatileState wipes caches only when a value crosses one of them.
    /// </summary>
    private List<VolatileCriticalPoint> volatileCriticalPoints = new List<VolatileCriticalPoint>();
    /// <summary>
    /// Actions per trigger type, one ActiveTrigger for each action of each passing trigger;
    /// OnTrigger looks up the list for the incoming type.
    /// </summary>
    private Dictionary<SkillTriggerType, List<ActiveTrigger>> activeTriggers = new Dictionary<SkillTriggerType, List<ActiveTrigger>>();
    /// <summary>
    /// Time.time of each action's last run, used for cooldowns; UpdateActiveSkills clears it when
    /// the pilot moves to a different unit.
    /// </summary>
    private Dictionary<SkillActionConfig, float> actionLastUseTime = new Dictionary<SkillActionConfig, float>();

    /// <summary>
    /// Timed stat mods added by HandleActiveTrigger; entries past their expiry are skipped by the
    /// stat getters and removed by CleanupTriggeredStatMods.
    /// </summary>
    private Dictionary<string, List<TriggeredStatMod>> triggeredStatMods = new Dictionary<string, List<TriggeredStatMod>>();
    /// <summary>
    /// Icon lists exist only on clients; skillEffectIconsDirty is set whenever either list may have
    /// changed, and no method of this class clears it.
    /// </summary>
    public List<PassiveSkillEffectIcon> passiveSkillEffectIcons = new List<PassiveSkillEffectIcon>();
    public List<TriggeredSkillEffectIcon> triggeredSkillEffectIcons = new List<TriggeredSkillEffectIcon>();
    public bool skillEffectIconsDirty;

    /// <summary>
    /// Gun mounts granted by passives (filtered by volatile conditions), by timed triggers
    /// (filtered by expiry) and by instant triggers (kept while any bound mount has ammo).
    /// </summary>
    public List<ActiveContinuousGunMounts> activeContinuousGunMounts = new List<ActiveContinuousGunMounts>();
    public List<TriggeredContinuousGunMounts> triggeredContinuousGunMounts = new List<TriggeredContinuousGunMounts>();
    public List<TriggeredInstantGunMounts> triggeredInstantGunMounts = new List<TriggeredInstantGunMounts>();
    /// <summary>
    /// Scratch set reused by every GetFireActions call; its contents have no meaning between calls.
    /// </summary>
    private HashSet<uint> tmp_mountIds = new HashSet<uint>();
    /// <summary>
    /// cachedFireActions is the last computed mount bitmask, recomputed only when
    /// cachedFireActionsDirty is set; instantGunMountInfosDirty tells
    /// UpdateInstantGunMountInfosIfDirty that unbound instant mounts exist.
    /// </summary>
    private bool cachedFireActionsDirty = true;
    private uint cachedFireActions;
    private bool instantGunMountInfosDirty = true;

    /// <summary>
    /// Equip tags granted by passives and by triggered actions; CanEquip reads both lists.
    /// </summary>
    private List<ActiveCanEquip> activeCanEquips = new List<ActiveCanEquip>();
    private List<TriggeredCanEquip> triggeredCanEquips = new List<TriggeredCanEquip>();

    /// <summary>
    /// Role flags used when no unit is assigned: a client record has isServerRecord false, a server
    /// record has it true with isAuthoritative false, and a mirror has both true.
    /// </summary>
    private bool isServerRecord;
    private bool isAuthoritative;
    private PlayerRecord _serverPlayerRecord;

    /// <summary>
    /// With a unit assigned, each role comes from the unit; otherwise it comes from the flags, so a
    /// pilot from CloneForMirror reports IsMirror true and IsServer and IsClient false.
    /// </summary>
    public bool IsServer { get { return currentUnitScript != null ? currentUnitScript.IsServer : isServerRecord && !isAuthoritative; } }
    public bool IsClient { get { return currentUnitScript != null ? currentUnitScript.IsClient : !isServerRecord; } }
    public bool IsMirror { get { return currentUnitScript != null ? currentUnitScript.IsMirror : isServerRecord && isAuthoritative; } }

    public string CharacterId { get { return characterId; } set { characterId = value; } }
    public GeneralID AccountId { get { return accountId; } }

    /// <summary>
    /// A new pilot starts at level 1 with 0 xp, so it has no skill points until it levels up.
    /// </summary>
    public Pilot(GeneralID accountId, bool isServerRecord, bool isAuthoritative) {
        this.accountId = accountId;
        this.isServerRecord = isServerRecord;
        this.isAuthoritative = isAuthoritative;
        _xp = 0;
        _level = 1;
    }

    public int xp { get { return _xp; } }
    public int level { get { return _level; } }
    /// <summary>
    /// Writes the value directly, with no history entry (unlike LevelUp) and no skill refresh.
    /// </summary>
    public void setXpWithoutPersisting(int xpToSet) {
        _xp = xpToSet;
    }
    public void setLevelWithoutPersisting(int levelToSet) {
        _level = levelToSet;
    }
    /// <summary>
    /// Shows level, xp and the active-skill count over the current loadout's skill count; reading
    /// skills here can add an empty loadout.
    /// </summary>
    public override string ToString() { return "Pilot(" + level + ", " + xp + ", " + activeSkillIds.Count + "/" + skills.Count + ")"; }

    /// <summary>
    /// Out-of-range values become 0, and RefreshSkills runs only when the index actually changes.
    /// With two loadouts and index 1, setting 5 stores 0 and refreshes; with index already 0,
    /// setting 5 stores 0 and does nothing else.
    /// </summary>
    public int skillLoadoutIndex {
        get { return _skillLoadoutIndex; }
        set {
            if (value < 0 || value >= skillLoadouts.Count) {
                value = 0;
            }
            if (_skillLoadoutIndex != value) {
                _skillLoadoutIndex = value;
                RefreshSkills();
            } else {
                _skillLoadoutIndex = value;
            }
        }
    }
    /// <summary>
    /// Returns the selected loadout, first adding an empty one if none exist and resetting an
    /// out-of-range index to 0; that reset writes the field directly, so no RefreshSkills follows.
    /// </summary>
    public Dictionary<string,int> skills {
        get {
            if(skillLoadouts.Count <= 0) {
                skillLoadouts.Add(new Dictionary<string, int>());
            }
            if(skillLoadoutIndex < 0 || skillLoadoutIndex >= skillLoadouts.Count) {
                _skillLoadoutIndex = 0;
            }
            return skillLoadouts[skillLoadoutIndex];
        }
    }
    /// <summary>
    /// One point per level above 1: a level-5 pilot has 4 points.
    /// </summary>
    public int skillPointsCapacity { get { return level - 1; } }
    public int skillPointsUsed { get { return _skillPointsUsed; } }
    /// <summary>
    /// Goes negative when the current loadout costs more than the capacity, for example after
    /// SetLevel lowers the level without sanitizing skills.
    /// </summary>
    public int skillPointsAvailable { get { return skillPointsCapacity - skillPointsUsed; } }


    /// <summary>
    /// Looked up from GameServer on first use and only for server-side records; client records
    /// always get null. OnTrigger reads it only on its server branch.
    /// </summary>
    private PlayerRecord serverPlayerRecord { get {
        if(_serverPlayerRecord == null) {
            if(isServerRecord) {
                _serverPlayerRecord = GameServer.Instance.PlayerDir.GetPlayerRecordByAccountId(accountId);
            } else {
                _serverPlayerRecord = null;
            }
        }
        return _serverPlayerRecord;
    }}

    /// <summary>
    /// Keeps only the highest PilotXpRecord found before the first Start entry and appends a Start
    /// entry if none exists. For [Xp 50, Xp 80, Xp 30] with no Start, 50 and 30 are discarded,
    /// giving [Xp 80, Start].
    /// </summary>
    public void InitHistory()
    {
        bool foundHistoryStart = false;
        PilotHistoryItem topPilotXp = null;
        List<PilotHistoryItem> discardThese = new List<PilotHistoryItem>();
        foreach (PilotHistoryItem item in history)
        {
            if (item.type == PilotHistoryType.Start)
            {
                foundHistoryStart = true;
                break;
            }
            if (item.type == PilotHistoryType.PilotXpRecord)
            {
                // The first record becomes the running best; each later one either replaces it
                // (the old best is discarded) or is discarded itself, so ties keep the earlier
                // record.
                if (topPilotXp == null) topPilotXp = item;
                else if (item.dataInt > topPilotXp.dataInt)
                {
                    discardThese.Add(topPilotXp);
                    topPilotXp = item;
                }
                else discardThese.Add(item);
            }
        }
        // Removal happens after the loop because changing a List while foreach enumerates it
        // throws.
        foreach (PilotHistoryItem item in discardThese)
        {
            history.Remove(item);
        }

        // The new Start entry is appended at the end of the list, after any surviving records.
        if (!foundHistoryStart)
        {
            history.Add(new PilotHistoryItem()
            {
                date = DateTime.UtcNow,
                type = PilotHistoryType.Start,
                dataString = null,
                dataInt = 0,
            });
        }
    }



    //can be called multiple times
    public void UpdateAfterPersisting(IPlayerData playerData)
    {
        // Safe to repeat: trimming, point counting and sanitizing give the same result on a second
        // call with the same data.
        currentPlayerData = playerData;

        // With 3 stored loadouts and 2 slots, the third is removed; if it was selected, the index
        // becomes 0 through the setter, which also triggers RefreshSkills.
        int numSlots = playerData == null ? 1 : playerData.GetNumSkillLoadoutSlots();
        if(skillLoadouts.Count > numSlots)
        {
            Jot.Warn("Sanitizing extra pilot skill loadouts", skillLoadouts.Count, numSlots);
            skillLoadouts.RemoveRange(numSlots, skillLoadouts.Count - numSlots);
            if(skillLoadoutIndex >= skillLoadouts.Count)
            {
                skillLoadoutIndex = 0;
            }
        }

        // Points are recounted before sanitizing, and SanitizeSkills recounts again only if it
        // changed the selected loadout.
        UpdateSkillPointsUsed();
        SanitizeAllSkills();
    }

    /// <summary>
    /// Sanitizes only the selected loadout against the new player data, then RefreshSkills marks
    /// the skills dirty and wipes the new unit's cached stat mods.
    /// </summary>
    public void AssignUnitScript(UnitScript us, IPlaneRecord planeRecord, IPlayerData playerData)
    {
        currentUnitScript = us;
        currentPlaneRecord = planeRecord;
        currentPlayerData = playerData;
        SanitizeSkills();
        RefreshSkills();
    }


    /// <summary>
    /// A null argument always unassigns; a non-null one that is not the current unit leaves
    /// everything in place. currentPlayerData is kept either way.
    /// </summary>
    public void UnAssignUnitScript(PlayerScript playerScript)
    {
        if(playerScript != null && currentUnitScript != playerScript)
        {
            //oops, we've already been reassigned to a different UnitScript. Get out.
            return;
        }
        currentUnitScript = null;
        currentPlaneRecord = null;
    }

    /// <summary>
    /// Stores the three levels consumed by GetLevelBySource; no caches are wiped here.
    /// </summary>
    public void SetStatModLevels(int planeLevel, int pilotLevel, int nearbyPlayers)
    {
        statModLevel_plane = planeLevel;
        statModLevel_pilot = pilotLevel;
        statModLevel_nearbyPlayers = nearbyPlayers;
    }

    /// <summary>
    /// Context returns the level stored with the mod itself (the skill's level in the loadout); any
    /// other source value returns 1.
    /// </summary>
    public int GetLevelBySource(int contextLevel, StatMod.LevelingSource levelingSource)
    {
        switch (levelingSource)
        {
            case StatMod.LevelingSource.Context:
                return contextLevel;
            case StatMod.LevelingSource.Pilot:
                return statModLevel_pilot;
            case StatMod.LevelingSource.NearbyPlayers:
                return statModLevel_nearbyPlayers;
            case StatMod.LevelingSource.Plane:
                return statModLevel_plane;
            default:
                return 1;
        }
    }

    /// <summary>
    /// Merges every Multiply mod for the stat: passive mods only while both of their volatile
    /// condition sets match the snapshot, triggered mods only while unexpired. Non-leveling mods
    /// are computed at level 1.
    /// </summary>
    public MultiplicativeStatMod GetMultiplicativeStatModifier(string stat)
    {
        UpdateActiveSkillsIfDirty();
        MultiplicativeStatMod ret = MultiplicativeStatMod.One;

        List<ActiveStatMod> mods = activeStatMods.GetDefault(stat, null);
        if (mods != null)
        {
            foreach (ActiveStatMod activeStatMod in mods)
            {
                if (activeStatMod.statMod.math != StatModMath.Multiply) continue;
                if (!CheckVolatileConditionMatch(activeStatMod.volatileConditions1)) continue;
                if (!CheckVolatileConditionMatch(activeStatMod.volatileConditions2)) continue;
                int level = activeStatMod.statMod.leveling ? GetLevelBySource(activeStatMod.level, activeStatMod.statMod.levelingSource) : 1;
                ret.Merge(UnitScript.ComputeMultiplicativeSkillMod(activeStatMod.statMod.amount, level, activeStatMod.statMod.leveling));
            }
        }
        List<TriggeredStatMod> mods2 = triggeredStatMods.GetDefault(stat, null);
        if (mods2 != null)
        {
            foreach (TriggeredStatMod triggeredStatMod in mods2)
            {
                if (triggeredStatMod.statMod.math != StatModMath.Multiply) continue;
                // Expired entries stay in the list until CleanupTriggeredStatMods runs, so the
                // expiry is checked here as well.
                if (triggeredStatMod.expires <= Time.time) continue;
                int level = triggeredStatMod.statMod.leveling ? GetLevelBySource(triggeredStatMod.level, triggeredStatMod.statMod.levelingSource) : 1;
                ret.Merge(UnitScript.ComputeMultiplicativeSkillMod(triggeredStatMod.statMod.amount, level, triggeredStatMod.statMod.leveling));
            }
        }
        return ret;
    }

    /// <summary>
    /// Same filtering as the multiplicative getter, but sums the Add mods; with none present the
    /// result wraps 0.
    /// </summary>
    public AdditiveStatMod GetAdditiveStatModifier(string stat)
    {
        UpdateActiveSkillsIfDirty();
        float ret = 0f;

        List<ActiveStatMod> mods = activeStatMods.GetDefault(stat, null);
        if (mods != null)
        {
            foreach (ActiveStatMod activeStatMod in mods)
            {
                if (activeStatMod.statMod.math != StatModMath.Add) continue;
                if (!CheckVolatileConditionMatch(activeStatMod.volatileConditions1)) continue;
                if (!CheckVolatileConditionMatch(activeStatMod.volatileConditions2)) continue;
                int level = activeStatMod.statMod.leveling ? GetLevelBySource(activeStatMod.level, activeStatMod.statMod.levelingSource) : 1;
                ret += UnitScript.ComputeAdditiveSkillMod(activeStatMod.statMod.amount, level, activeStatMod.statMod.leveling);
            }
        }
        List<TriggeredStatMod> mods2 = triggeredStatMods.GetDefault(stat, null);
        if (mods2 != null)
        {
            foreach (TriggeredStatMod triggeredStatMod in mods2)
            {
                if (triggeredStatMod.statMod.math != StatModMath.Add) continue;
                if (triggeredStatMod.expires <= Time.time) continue;
                int level = triggeredStatMod.statMod.leveling ? GetLevelBySource(triggeredStatMod.level, triggeredStatMod.statMod.levelingSource) : 1;
                ret += UnitScript.ComputeAdditiveSkillMod(triggeredStatMod.statMod.amount, level, triggeredStatMod.statMod.leveling);
            }
        }
        return new AdditiveStatMod(ret);
    }

    /// <summary>
    /// Same as GetAdditiveStatModifier but sums only the mods whose math is PostAdd.
    /// </summary>
    public AdditiveStatMod GetPostAdditiveStatModifier(string stat)
    {
        UpdateActiveSkillsIfDirty();
        float ret = 0f;

        List<ActiveStatMod> mods = activeStatMods.GetDefault(stat, null);
        if (mods != null)
        {
            foreach (ActiveStatMod activeStatMod in mods)
            {
                if (activeStatMod.statMod.math != StatModMath.PostAdd) continue;
                if (!CheckVolatileConditionMatch(activeStatMod.volatileConditions1)) continue;
                if (!CheckVolatileConditionMatch(activeStatMod.volatileConditions2)) continue;
                int level = activeStatMod.statMod.leveling ? GetLevelBySource(activeStatMod.level, activeStatMod.statMod.levelingSource) : 1;
                ret += UnitScript.ComputeAdditiveSkillMod(activeStatMod.statMod.amount, level, activeStatMod.statMod.leveling);
            }
        }
        List<TriggeredStatMod> mods2 = triggeredStatMods.GetDefault(stat, null);
        if (mods2 != null)
        {
            foreach (TriggeredStatMod triggeredStatMod in mods2)
            {
                if (triggeredStatMod.statMod.math != StatModMath.PostAdd) continue;
                if (triggeredStatMod.expires <= Time.time) continue;
                int level = triggeredStatMod.statMod.leveling ? GetLevelBySource(triggeredStatMod.level, triggeredStatMod.statMod.levelingSource) : 1;
                ret += UnitScript.ComputeAdditiveSkillMod(triggeredStatMod.statMod.amount, level, triggeredStatMod.statMod.leveling);
            }
        }
        return new AdditiveStatMod(ret);
    }

    /// <summary>
    /// Appends the guns of every skill in activeSkills, with no volatile-condition or expiry check
    /// made here.
    /// </summary>
    public void GatherGuns(ref List<GunMountConfig> gunsOut)
    {
        UpdateActiveSkillsIfDirty();
        foreach(SkillConfig config in activeSkills)
        {
            config.GatherGuns(ref gunsOut);
        }
    }

    /// <summary>
    /// Builds a bitmask over the unit's gun mounts: bit i is set when mount i's id is granted by a
    /// matching passive, an unexpired timed trigger, or an instant trigger with ammo left. Mounts
    /// [7, 3, 9] with granted ids {3, 9} give 0b110 = 6.
    /// </summary>
    public uint GetFireActions(UnitScript us)
    {
        UpdateActiveSkillsIfDirty();
        // The cached mask is returned until something sets cachedFireActionsDirty, so an expired
        // timed mount stays in it until CleanupTriggeredStatMods removes it.
        if(!cachedFireActionsDirty)
        {
            return cachedFireActions;
        }

        cachedFireActionsDirty = false;
        tmp_mountIds.Clear();
        foreach(ActiveContinuousGunMounts acgm in activeContinuousGunMounts)
        {
            if (!CheckVolatileConditionMatch(acgm.volatileConditions1)) continue;
            if (!CheckVolatileConditionMatch(acgm.volatileConditions2)) continue;
            foreach(var gunMount in acgm.gunMounts)
            {
                tmp_mountIds.Add((uint) gunMount.mountId);
            }
        }
        foreach(TriggeredContinuousGunMounts tcgm in triggeredContinuousGunMounts)
        {
            if(tcgm.expires <= Time.time) continue;
            foreach(var gunMount in tcgm.gunMounts)
            {
                tmp_mountIds.Add((uint) gunMount.mountId);
            }
        }
        foreach(TriggeredInstantGunMounts tigm in triggeredInstantGunMounts)
        {
            // Unbound instant mounts keep the cache dirty, so the next call recomputes once
            // UpdateInstantGunMountInfosIfDirty has bound them.
            if(tigm.gunMountInfos == null)
            {
                //this will get filled up the the owning PlayerScript, hopefully in the next frame
                cachedFireActionsDirty = true;
                continue;
            }
            foreach(GunMountInfo gmi in tigm.gunMountInfos)
            {
                // An instant mount stops counting as soon as its ammo reaches zero, before cleanup
                // removes the entry.
                if(gmi.CurrentAmmo() <= 0) continue;
                tmp_mountIds.Add(gmi.mountId);
            }
        }

        cachedFireActions = 0;
        var gunMounts = us.GetGunMounts();
        for(int i=0; i<gunMounts.Count; ++i)
        {
            GunMountInfo gmi = gunMounts[i];
            if(tmp_mountIds.Contains(gmi.mountId))
            {
                cachedFireActions |= 1u << (i);
            }
        }
        return cachedFireActions;
    }

    /// <summary>
    /// Binds each unbound instant trigger entry to the PlayerScript's GunMountInfo objects,
    /// matching on mountId and taking the first match, and starts each bound gun. Entries already
    /// bound are left alone, so repeated triggers each bind only once.
    /// </summary>
    public void UpdateInstantGunMountInfosIfDirty(PlayerScript ps)
    {
        if(!instantGunMountInfosDirty)
        {
            return;
        }
        instantGunMountInfosDirty = false;
        var gunMounts = ps.GetGunMounts();
        foreach(TriggeredInstantGunMounts tigm in triggeredInstantGunMounts)
        {
            if(tigm.gunMountInfos != null) continue;
            tigm.gunMountInfos = new List<GunMountInfo>(tigm.gunMounts.Count);
            foreach(GunMountConfig gmc in tigm.gunMounts)
            {
                GunMountInfo gmi = null;
                foreach(GunMountInfo candidate in gunMounts)
                {
                    if(candidate.mountId == gmc.mountId)
                    {
                        gmi = candidate;
                        break;
                    }
                }
                gmi.StartInstantSkillGun();
                tigm.gunMountInfos.Add(gmi);
            }
        }
    }

    /// <summary>
    /// True when any passive grant for the tag currently matches its volatile conditions, or any
    /// triggered grant for it is unexpired.
    /// </summary>
    public bool CanEquip(string tag)
    {
        UpdateActiveSkillsIfDirty();
        foreach(ActiveCanEquip ace in activeCanEquips)
        {
            if(tag != ace.canEquip) continue;
            if (!CheckVolatileConditionMatch(ace.volatileConditions1)) continue;
            if (!CheckVolatileConditionMatch(ace.volatileConditions2)) continue;
            return true;
        }
        foreach(TriggeredCanEquip tce in triggeredCanEquips)
        {
            if(tag != tce.canEquip) continue;
            if(tce.expires <= Time.time) continue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Applies a loadout received from the server: grows the list so the index exists, posts user
    /// notifications for each difference, then stores the dictionary, sanitizes it and refreshes. A
    /// negative index becomes 0; index 3 with two loadouts adds two empty ones.
    /// </summary>
    public void UpdateSkillsOnClient(int loadoutIndex, Dictionary<string,int> newSkills)
    {
        if(loadoutIndex < 0) {
            loadoutIndex = 0;
        } else if(loadoutIndex >= skillLoadouts.Count) {
            while(loadoutIndex >= skillLoadouts.Count) {
                skillLoadouts.Add(new Dictionary<string, int>());
            }
        }
        // The change notification uses the old index, so it must run before the field is written;
        // the field is written directly to skip the setter's own refresh.
        if(skillLoadoutIndex != loadoutIndex)
        {
            NotifyLoadoutChange(loadoutIndex);
        }
        _skillLoadoutIndex = loadoutIndex;
        // A full respec shows one notice instead of one per skill; it applies only when the old
        // loadout held more than one skill, so clearing a single skill still reports it as
        // forgotten.
        if(newSkills.Count == 0 && skills.Count > 1)
        {
            //we don't have to notify about all changes if they're doing a respec
            NotifyRespec();
        }
        else
        {
            // skills now resolves through the new index, so this compares the target loadout's old
            // contents with newSkills. Old {a:2, b:1} and new {a:3, c:1} report a raised to 3, b
            // forgotten, and c new at level 1.
            foreach (KeyValuePair<string, int> kvp in skills)
            {
                var id = kvp.Key;
                var level = kvp.Value;
                if (newSkills.ContainsKey(id))
                {
                    //it's still there
                    int newLevel = newSkills[id];
                    if (level != newLevel)
                    {
                        Notify(id, newLevel, level);
                    }
                }
                else
                {
                    //it's not there anymore
                    Notify(id, 0 /* can't remove it, only level back to 0 */, level);
                }
            }
            foreach (KeyValuePair<string, int> kvp in newSkills)
            {
                var id = kvp.Key;
                var level = kvp.Value;
                if (!skills.ContainsKey(id))
                {
                    //it wasn't there before
                    Notify(id, level, 0);
                }
            }
        }
        // The caller's dictionary itself becomes the loadout, so the SanitizeSkills call that
        // follows edits that same object.
        skillLoadouts[skillLoadoutIndex] = newSkills;
        SanitizeSkills();
        RefreshSkills();
    }

    /// <summary>
    /// Server-side records produce no user messages; only client records log and forward to the
    /// pilot school screen.
    /// </summary>
    void NotifyRespec()
    {
        if (isServerRecord) return;
        Jot.Msg("skills", "Respecced all skills");
        if (PlayerHud.Instance != null && PlayerHud.Instance.currentPilotSchool != null) {
            PlayerHud.Instance.currentPilotSchool.NotifyRespec();
        }
    }

    /// <summary>
    /// Picks the message from the level pair: 0 to 2 is a new skill, 2 to 0 is forgotten, 1 to 3 is
    /// an upgrade of +2, and 3 to 1 is a downgrade of -2.
    /// </summary>
    void Notify(string id, int newLevel, int prevLevel)
    {
        if (isServerRecord) return;
        string skillName = TextMachine.GetSkillName(id);
        if(newLevel > 0 && prevLevel == 0)
        {
            Jot.Msg("skills", string.Format("New skill '{0}' at level {1}", skillName, newLevel));
        }
        else if (newLevel == 0 && prevLevel > 0)
        {
            Jot.Msg("skills", string.Format("Forgot skill '{0}' entirely", skillName));
        }
        else if(newLevel > prevLevel)
        {
            Jot.Msg("skills", string.Format("Upgraded skill '{0}' to level {1} (+{2})", skillName, newLevel, newLevel - prevLevel));
        }
        else
        {
            Jot.Msg("skills", string.Format("Downgraded skill '{0}' to level {1} (-{2})", skillName, newLevel, prevLevel - newLevel));
        }
        if (PlayerHud.Instance != null && PlayerHud.Instance.currentPilotSchool != null){
            PlayerHud.Instance.currentPilotSchool.Notify(id, newLevel, prevLevel);
        }
    }

    void NotifyLoadoutChange(int newLoadoutIndex)
    {
        if (isServerRecord) return;
        // The message shows the index one-based, so index 0 reads as Loadout 1.
        Jot.Msg("skills", string.Format("Changed to Loadout {0}", newLoadoutIndex + 1));
        if (PlayerHud.Instance != null && PlayerHud.Instance.currentPilotSchool != null){
            PlayerHud.Instance.currentPilotSchool.NotifyLoadoutChange(newLoadoutIndex);
        }
    }

    /// <summary>
    /// Marks skills dirty and recounts points; with a unit, health and energy are read before the
    /// unit's cached stat mods are wiped and written back after.
    /// </summary>
    public void RefreshSkills()
    {
        MarkActiveSkillsAsDirty();
        UpdateSkillPointsUsed();
        if(currentUnitScript == null) {
            return;
        }
        float health = currentUnitScript.getHealth();
        float energy = currentUnitScript.getEnergy();
        currentUnitScript.WipeCachedStatMods(false);
        cachedFireActionsDirty = true;
        currentUnitScript.setHealth(health);
        currentUnitScript.setEnergy(energy);
    }

    public void UpdateAfterUnpacking()
    {
        UpdateSkillPointsUsed();
    }

    /// <summary>
    /// Always counts the selected loadout, so it must run again whenever the index or that
    /// dictionary changes.
    /// </summary>
    void UpdateSkillPointsUsed()
    {
        _skillPointsUsed = GetSkillPointsUsed(skills);
    }

    /// <summary>
    /// Each skill costs its base cost plus the per-level cost for every level above 1: base 2, per
    /// level 1, level 3 gives 2 + 1 × 2 = 4. Ids with no config add nothing.
    /// </summary>
    public static int GetSkillPointsUsed(Dictionary<string, int> skills)
    {
        int tmp_skillPointsUsed = 0;
        foreach (KeyValuePair<string, int> kvp in skills)
        {
            String id = kvp.Key;
            int level = kvp.Value;
            var config = SBConfig.Instance.GetSkillConfig(id);
            if (config == null) continue; //we're gonna delete this anyway
            tmp_skillPointsUsed += config.cost + config.GetCostPerLevel() * (level - 1);
        }
        return tmp_skillPointsUsed;
    }

    public void MarkActiveSkillsAsDirty()
    {
        activeSkillsDirty = true;
    }

    public void UpdateActiveSkillsIfDirty()
    {
        if(activeSkillsDirty)
        {
            UpdateActiveSkills();
        }
    }

    private List<SkillConfig> sortedSkills = new List<SkillConfig>();
    private HashSet<string> prevActiveSkillIds = new HashSet<string>();
    /// <summary>
    /// Rebuilds all passive and trigger data for the selected loadout. Without a unit or an
    /// inventory it returns before clearing the dirty flag, so the next query tries again.
    /// </summary>
    void UpdateActiveSkills()
    {
        using (AnomalyScript.Detector.Block("Pilot.UpdateActiveSkills", 1))
        {
            if(currentUnitScript == null) {
                return;
            }
            Inventory.StandardInventory inv = currentUnitScript.GetInventory();
            if(inv == null) {
                return;
            }
            // Cleared before the rebuild, so any CanEquip call made while the loop below runs
            // reads the activeCanEquips entries added so far instead of starting a nested rebuild.
            activeSkillsDirty = false;
            float health = currentUnitScript.getHealth();
            float energy = currentUnitScript.getEnergy();
            // Timed effects and cooldowns belong to the unit they were triggered on, so moving to
            // a new unit drops them.
            if(lastVolatileUnit != currentUnitScript) {
                actionLastUseTime.Clear();
                triggeredStatMods.Clear();
                triggeredSkillEffectIcons.Clear();
                triggeredContinuousGunMounts.Clear();
                triggeredInstantGunMounts.Clear();
                triggeredCanEquips.Clear();
            }
            // The snapshot is refreshed here so later reads of lastVolatile values reflect this
            // unit; UpdateVolatileState takes it again at the end.
            lastVolatileUnit = currentUnitScript;
            lastVolatileHealth = currentUnitScript.getHealth();
            lastVolatileEnergy = currentUnitScript.getEnergy();
            lastVolatileSuperspeed = currentUnitScript.Superspeeding;
            lastVolatileNearbyPlayers = currentUnitScript.GetNearbyOtherPlayers();
            if(lastVolatileNearbyPlayers < 0) lastVolatileNearbyPlayers = 0;
            lastVolatileFiringMainGun = currentUnitScript.IsFiringMainGun;
            lastVolatileManeuvering = currentUnitScript.IsPlayerTriggeredManeuvering;
            // swap current/prev sets
            HashSet<string> swap = prevActiveSkillIds;
            prevActiveSkillIds = activeSkillIds;
            activeSkillIds = swap;
            activeSkillIds.Clear();
            activeSkills.Clear();
            activeStatMods.Clear();
            volatileCriticalPoints.Clear();
            volatileCriticalSuperspeed = false;
            volatileCriticalFiringMainGun = false;
            volatileCriticalManeuvering = false;
            activeTriggers.Clear();
            passiveSkillEffectIcons.Clear();
            skillEffectIconsDirty = true;
            activeContinuousGunMounts.Clear();
            currentUnitScript.MarkSkillGunsDirty();
            cachedFireActionsDirty = true;
            activeCanEquips.Clear();

            // Configs are collected before sorting so processing order does not depend on the
            // dictionary's enumeration order.
            sortedSkills.Clear();
            foreach(var kvp in skills)
            {
                String id = kvp.Key;
                var config = SBConfig.Instance.GetSkillConfig(id);
                if(config == null) continue; //we're gonna delete this anyway
                sortedSkills.Add(config);
            }
            // Sorting puts skills with CanEquip mods first, and any others in id order.
            sortedSkills.Sort((SkillConfig a, SkillConfig b) => {
                // we want CanEquip bearing skills to be processed first - because they may unlock possibility of equipability of weapons
                if(a.HasCanEquipModCached() != b.HasCanEquipModCached())
                {
                    return (a.HasCanEquipModCached()?-1:1);
                }
                else
                {
                    return a.id.CompareTo(b.id);
                }
            });

            foreach (SkillConfig skillConfig in sortedSkills)
            {
                // Level from the selected loadout; it is also stored in each mod and trigger for
                // Context-based leveling.
                int level = skills.GetDefault(skillConfig.id, 0);
                // A skill's own conditions gate all of its passives and triggers; each passive and
                // trigger then has its own conditions too.
                if (skillConfig.conditions != null && !CheckConditionMatch(level, currentPlaneRecord, inv, skillConfig.conditions, false)) continue;

                if (skillConfig.passives != null)
                {
                    foreach (var skillPassive in skillConfig.passives)
                    {
                        // Any passing passive makes the skill active, so a skill whose passives
                        // and triggers all fail is absent from activeSkillIds.
                        if (skillPassive.conditions == null ||
                            CheckConditionMatch(level, currentPlaneRecord, inv, skillPassive.conditions, false))
                        {
                            activeSkillIds.Add(skillConfig.id);
                            activeSkills.Add(skillConfig);
                            if (skillPassive.mods != null)
                            {
                                foreach (var skillMod in skillPassive.mods)
                                {
                                    if (skillMod.statMod != null)
                                    {
                                        List<ActiveStatMod> mods = activeStatMods.GetDefault(skillMod.statMod.name, null);
                                        if (mods == null)
                                        {
                                            mods = new List<ActiveStatMod>();
                                            activeStatMods.Add(skillMod.statMod.name, mods);
                                        }
                                        // Both volatile condition sets are stored with the mod,
                                        // skill-level first and passive-level second, and
                                        // evaluated whenever a stat is queried.
                                        mods.Add(new ActiveStatMod()
                                        {
                                            volatileConditions1 = skillConfig.volatileConditions,
                                            volatileConditions2 = skillPassive.volatileConditions,
                                            statMod = skillMod.statMod,
                                            level = level,
                                        });
                                    }
                                    // Effect icons are only tracked for clients.
                                    if(IsClient && !string.IsNullOrEmpty(skillMod.effectIcon))
                                    {
                                        passiveSkillEffectIcons.Add(new PassiveSkillEffectIcon()
                                        {
                                            mod = skillMod,
                                            icon = skillMod.effectIcon,
                                            volatileConditions1 = skillConfig.volatileConditions,
                                            volatileConditions2 = skillPassive.volatileConditions,
                                        });
                                    }
                                    if(skillMod.continuousGunMounts != null)
                                    {
                                        activeContinuousGunMounts.Add(new ActiveContinuousGunMounts()
                                        {
                                            gunMounts = skillMod.continuousGunMounts,
                                            volatileConditions1 = skillConfig.volatileConditions,
                                            volatileConditions2 = skillPassive.volatileConditions,
                                        });
                                        currentUnitScript.MarkSkillGunsDirty();
                                        cachedFireActionsDirty = true;
                                    }
                                    // Recording equip grants as they are built lets skills sorted
                                    // later see them during their own condition checks.
                                    if(!String.IsNullOrEmpty(skillMod.canEquip))
                                    {
                                        activeCanEquips.Add(new ActiveCanEquip()
                                        {
                                            canEquip = skillMod.canEquip,
                                            volatileConditions1 = skillConfig.volatileConditions,
                                            volatileConditions2 = skillPassive.volatileConditions,
                                        });
                                    }
                                }
                            }
                            // Thresholds from both condition sets are registered so
                            // UpdateVolatileState can tell when these mods might switch on or off.
                            AddVolatileCriticalPoints(skillConfig.volatileConditions);
                            AddVolatileCriticalPoints(skillPassive.volatileConditions);
                        }
                    }
                }

                if (skillConfig.triggers != null)
                {
                    foreach (SkillTriggerConfig skillTrigger in skillConfig.triggers)
                    {
                        if (skillTrigger.conditions == null ||
                            CheckConditionMatch(level, currentPlaneRecord, inv, skillTrigger.conditions, false))
                        {
                            // Only triggers with actions activate the skill; a passing trigger
                            // without actions adds nothing.
                            if (skillTrigger.actions != null)
                            {
                                activeSkillIds.Add(skillConfig.id);
                                activeSkills.Add(skillConfig);
                                List<ActiveTrigger> actionsForTriggerType = activeTriggers.GetDefault(skillTrigger.trigger, null);
                                if (actionsForTriggerType == null)
                                {
                                    actionsForTriggerType = new List<ActiveTrigger>();
                                    activeTriggers.Add(skillTrigger.trigger, actionsForTriggerType);
                                }
                                foreach (SkillActionConfig action in skillTrigger.actions)
                                {
                                    // One ActiveTrigger per action, each carrying the skill's and
                                    // trigger's volatile conditions and the skill level.
                                    actionsForTriggerType.Add(new Pilot.ActiveTrigger()
                                    {
                                        triggerConfig = skillTrigger,
                                        volatileConditions1 = skillConfig.volatileConditions,
                                        volatileConditions2 = skillTrigger.volatileConditions,
                                        skill = skillConfig,
                                        action = action,
                                        level = level,
                                    });
                                }
                            }
                        }

                    }
                }
            }


            // log about activity changes
            foreach (string oldSkillId in prevActiveSkillIds)
            {
                // Messages are skipped for server records; the two loops report skills that left
                // or joined the active set.
                if (!activeSkillIds.Contains(oldSkillId) && !isServerRecord)
                {
                    Jot.Msg("skills", string.Format("Skill '{0}' changed to inactive", TextMachine.GetSkillName(oldSkillId)));
                }
            }
            foreach (string newSkillId in activeSkillIds)
            {
                if (!prevActiveSkillIds.Contains(newSkillId) && !isServerRecord)
                {
                    Jot.Msg("skills", string.Format("Skill '{0}' changed to active!", TextMachine.GetSkillName(newSkillId)));
                }
            }

            // The quick update takes a fresh snapshot, prunes expired triggered effects and wipes
            // all cached stat mods on the unit.
            UpdateVolatileState(currentUnitScript, true);

            // Max hit points and energy are wiped and health and energy are written back to the
            // values read at the start, after the stat rebuild.
            currentUnitScript.WipeCachedStatMod("maxHitPoints");
            currentUnitScript.WipeCachedStatMod("maxEnergyPoints");
            currentUnitScript.setHealth(health);
            currentUnitScript.setEnergy(energy);
        }
    }

    /// <summary>
    /// Builds a server-side authoritative copy carrying the same progression and loadouts. AddRange
    /// copies the list but not the dictionaries, so both pilots share each loadout dictionary. The
    /// new pilot has no unit yet, so UpdateActiveSkills returns at its null-unit check and the copy
    /// stays dirty.
    /// </summary>
    public Pilot CloneForMirror(UnitScript mirrorUnitScript) {
        Pilot mirror = new Pilot(accountId, true, true);
        mirror.portrait = portrait;
        mirror.characterId = characterId;
        mirror.xpOfLastCurrencyUpdate = xpOfLastCurrencyUpdate;
        mirror.currencyGainedViaXp = currencyGainedViaXp;
        mirror._xp = _xp;
        mirror._level = _level;
        mirror.cheat = cheat;
        mirror.skillLoadouts.Clear();
        mirror.skillLoadouts.AddRange(skillLoadouts);
        mirror._skillLoadoutIndex = _skillLoadoutIndex;
        mirror._skillPointsUsed = _skillPointsUsed;


        mirror.MarkActiveSkillsAsDirty();
        mirror.UpdateActiveSkills(); //I know it's expensive, but, oh well. Improving performance is low priority at the moment
        return mirror;
    }

    /// <summary>
    /// Evaluates a condition list in AND mode (each present check in each entry must pass) or OR
    /// mode (any passing check wins). null passes, and an empty list passes in AND mode but fails
    /// in OR mode. or: [{planeClass X}, {skillLevelAboveOrEq 3}] passes for plane class X or skill
    /// level 3 or more.
    /// </summary>
    public bool CheckConditionMatch(int skillLevel, IPlaneRecord planeRecord, Inventory.StandardInventory inv, SkillConditionConfig[] conditions, bool booleanOr = false)
    {
        if (conditions == null) return true;

        foreach(SkillConditionConfig condConfig in conditions)
        {
            if(condConfig.or != null)
            {
                if(CheckConditionMatch(skillLevel, planeRecord, inv, condConfig.or, true))
                {
                    if(booleanOr) return true;
                }
                else
                {
                    if(!booleanOr) return false;
                }
            }
            // not holds an AND list that is negated: not: [a, b] passes unless both a and b hold.
            if(condConfig.not != null)
            {
                if(!CheckConditionMatch(skillLevel, planeRecord, inv, condConfig.not, false))
                {
                    if(booleanOr) return true;
                }
                else
                {
                    if(!booleanOr) return false;
                }
            }
            if(condConfig.and != null)
            {
                if(CheckConditionMatch(skillLevel, planeRecord, inv, condConfig.and, false))
                {
                    if(booleanOr) return true;
                }
                else
                {
                    if(!booleanOr) return false;
                }
            }
            if(condConfig.skillLevelAboveOrEq.HasValue)
            {
                if(skillLevel >= condConfig.skillLevelAboveOrEq.Value)
                {
                    if(booleanOr) return true;
                }
                else
                {
                    if(!booleanOr) return false;
                }
            }
            // Plane-based checks fail when no plane record is available.
            if(!String.IsNullOrEmpty(condConfig.planeClass))
            {
                if(planeRecord != null && planeRecord.planeClass == condConfig.planeClass)
                {
                    if(booleanOr) return true;
                }
                else
                {
                    if(!booleanOr) return false;
                }
            }
            if(condConfig.planeLevelAboveOrEq != null)
            {
                if(planeRecord != null && planeRecord.level >= condConfig.planeLevelAboveOrEq)
                {
                    if(booleanOr) return true;
                }
                else
                {
                    if(!booleanOr) return false;
                }
            }
            // Only equipped items whose tag the plane's class config allows are considered; with
            // no plane record the item checks fail.
            if(!String.IsNullOrEmpty(condConfig.itemTag))
            {
                bool hasItemTag = false;
                if(planeRecord!=null)
                {
                    foreach(InventoryItem item in inv.Equipped.Values)
                    {
                        if(item == null) continue;
                        if(!planeRecord.playerClassConfig.DoesAllowItemTag(item.tag, this)) continue;
                        if(item.tag == condConfig.itemTag)
                        {
                            hasItemTag = true;
                            break;
                        }
                    }
                }
                if(hasItemTag)
                {
                    if(booleanOr) return true;
                }
                else
                {
                    if(!booleanOr) return false;
                }
            }
            if(!String.IsNullOrEmpty(condConfig.item))
            {
                bool hasItem = false;
                if(planeRecord!=null)
                {
                    foreach(InventoryItem item in inv.Equipped.Values)
                    {
                        if(item == null) continue;
                        if(!planeRecord.playerClassConfig.DoesAllowItemTag(item.tag, this)) continue;
                        if(item.defId == condConfig.item)
                        {
                            hasItem = true;
                            break;
                        }
                    }
                }
                if(hasItem)
                {
                    if(booleanOr) return true;
                }
                else
                {
                    if(!booleanOr) return false;
                }
            }
            // Compares the item's tier with the configured tier; a null tier field skips this
            // check.
            if(condConfig.itemTier.HasValue)
            {
                bool hasItemTier = false;
                if(planeRecord!=null)
                {
                    foreach(InventoryItem item in inv.Equipped.Values)
                    {
                        if(item == null) continue;
                        if(!planeRecord.playerClassConfig.DoesAllowItemTag(item.tag, this)) continue;
                        if(item.GetTier() == condConfig.itemTier)
                        {
                            hasItemTier = true;
                            break;
                        }
                    }
                }
                if(hasItemTier)
                {
                    if(booleanOr) return true;
                }
                else
                {
                    if(!booleanOr) return false;
                }
            }
        }

        // Reaching the end means no check failed in AND mode, or none passed in OR mode.
        return !booleanOr;
    }

    /// <summary>
    /// Snapshot of the unit's volatile state; CheckVolatileConditionMatch reads these rather than
    /// live unit values.
    /// </summary>
    float lastVolatileHealth;
    float lastVolatileEnergy;
    bool lastVolatileSuperspeed;
    int lastVolatileNearbyPlayers;
    bool lastVolatileFiringMainGun;
    bool lastVolatileManeuvering;
    UnitScript lastVolatileUnit;

    /// <summary>
    /// Called repeatedly to detect volatile changes. For a new unit or a quick update it takes a
    /// fresh snapshot, prunes expired effects and wipes caches. Otherwise it compares live values
    /// with the snapshot and wipes cached stat mods only when an effect expired, a watched flag
    /// changed or a threshold was crossed.
    /// </summary>
    public void UpdateVolatileState(UnitScript us, bool quickUpdate=false) {
        // if we didn't have recorded volatile state for this particular UnitScript, then record it and exit
        if(lastVolatileUnit != us || quickUpdate) {
            lastVolatileUnit = us;
            lastVolatileHealth = us.getHealth();
            lastVolatileEnergy = us.getEnergy();
            lastVolatileSuperspeed = us.Superspeeding;
            lastVolatileNearbyPlayers = us.GetNearbyOtherPlayers();
            if(lastVolatileNearbyPlayers < 0) lastVolatileNearbyPlayers = 0;
            lastVolatileFiringMainGun = us.IsFiringMainGun;
            lastVolatileManeuvering = us.IsPlayerTriggeredManeuvering;

            CleanupTriggeredStatMods();
    
            us.WipeCachedStatMods(false);
            currentUnitScript.MarkSkillGunsDirty();
            cachedFireActionsDirty = true;
            if(passiveSkillEffectIcons.Count > 0) skillEffectIconsDirty = true;
            us.setHealth(lastVolatileHealth);
            us.setEnergy(lastVolatileEnergy);
            return;
        }


        bool didAnything = CleanupTriggeredStatMods();

        float health = us.getHealth();
        float energy = us.getEnergy();
        bool superspeed = us.Superspeeding;
        int nearbyPlayers = us.GetNearbyOtherPlayers();
        if(nearbyPlayers < 0) nearbyPlayers = 0;
        bool firingMainGun = us.IsFiringMainGun;
        bool maneuvering = us.IsPlayerTriggeredManeuvering;

        // check for basic changes
        if (!didAnything &&
                health == lastVolatileHealth &&
                energy == lastVolatileEnergy &&
                nearbyPlayers == lastVolatileNearbyPlayers &&
                (!volatileCriticalSuperspeed || superspeed == lastVolatileSuperspeed) &&
                (!volatileCriticalFiringMainGun || firingMainGun == lastVolatileFiringMainGun) &&
                (!volatileCriticalManeuvering || maneuvering == lastVolatileManeuvering)
            ) {
            return;
        }
        if (!didAnything && volatileCriticalSuperspeed && superspeed != lastVolatileSuperspeed) didAnything = true;
        if (!didAnything && volatileCriticalFiringMainGun && firingMainGun != lastVolatileFiringMainGun) didAnything = true;
        if (!didAnything && volatileCriticalManeuvering && maneuvering != lastVolatileManeuvering) didAnything = true;

        // otherwise check for critical volatile points that have been crossed
        if(!didAnything) {
            // A threshold counts as crossed when threshold > value differs between old and new.
            // With a health threshold of 50, going from 60 to 40 crosses it, 60 to 55 does not,
            // and exactly 50 counts as not below, as in the healthBelow and healthAboveOrEq
            // checks.
            foreach(VolatileCriticalPoint acp in volatileCriticalPoints) {
                float threshold = acp.threshold;
                switch(acp.type) {
                    case VolatileCriticalPointType.NearbyPlayers: {
                        bool oldResult = threshold > lastVolatileNearbyPlayers;
                        bool newResult = threshold > nearbyPlayers;
                        if(oldResult != newResult) {
                            didAnything = true;
                        }
                        break;
                    }
                    case VolatileCriticalPointType.Health: {
                        bool oldResult = threshold > lastVolatileHealth;
                        bool newResult = threshold > health;
                        if(oldResult != newResult) {
                            didAnything = true;
                        }
                        break;
                    }
                    case VolatileCriticalPointType.Energy: {
                        bool oldResult = threshold > lastVolatileEnergy;
                        bool newResult = threshold > energy;
                        if(oldResult != newResult) {
                            didAnything = true;
                        }
                        break;
                    }
                }
                if(didAnything) {
                    break;
                }
            }
        }


        // The snapshot is updated even when nothing was crossed, so the next call compares against
        // the latest values.
        lastVolatileUnit = us;
        lastVolatileHealth = health;
        lastVolatileEnergy = energy;
        lastVolatileSuperspeed = superspeed;
        lastVolatileNearbyPlayers = nearbyPlayers;
        lastVolatileFiringMainGun = firingMainGun;
        lastVolatileManeuvering = maneuvering;

        if (didAnything)
        {
            if (!isServerRecord) Jot.Msg("skills", string.Format("Skills: volatile condition change detected! h:{0} e:{1} ss:{2} np:{3} f:{4} m:{5}",
                    lastVolatileHealth,
                    lastVolatileEnergy,
                    lastVolatileSuperspeed,
                    lastVolatileNearbyPlayers,
                    lastVolatileFiringMainGun,
                    lastVolatileManeuvering
                ));

            // Health and energy are read before the wipe and written back after it.
            float newHealth = currentUnitScript.getHealth();
            float newEnergy = currentUnitScript.getEnergy();
            us.WipeCachedStatMods(false);
            cachedFireActionsDirty = true;
            currentUnitScript.setHealth(newHealth);
            currentUnitScript.setEnergy(newEnergy);

            if(passiveSkillEffectIcons.Count > 0) skillEffectIconsDirty = true;
        }
    }

    /// <summary>
    /// Same AND/OR/not rules as CheckConditionMatch, applied to the snapshot. A null threshold or
    /// flag skips its check, and health exactly at healthAboveOrEq passes.
    /// </summary>
    public bool CheckVolatileConditionMatch(SkillVolatileConditionConfig[] volatileConditions, bool booleanOr=false)
    {
        if (volatileConditions == null) return true;

        foreach(SkillVolatileConditionConfig vcConfig in volatileConditions) {
            if(vcConfig.or != null) {
                if(CheckVolatileConditionMatch(vcConfig.or, true)) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.not != null) {
                if(!CheckVolatileConditionMatch(vcConfig.not, false)) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.and != null) {
                if(CheckVolatileConditionMatch(vcConfig.and, false)) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.healthAboveOrEq != null) {
                if(lastVolatileHealth >= vcConfig.healthAboveOrEq) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.healthBelow != null) {
                if(lastVolatileHealth < vcConfig.healthBelow) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.nearbyPlayersAboveOrEq != null) {
                if(lastVolatileNearbyPlayers >= vcConfig.nearbyPlayersAboveOrEq) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.nearbyPlayersBelow != null) {
                if(lastVolatileNearbyPlayers < vcConfig.nearbyPlayersBelow) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.energyAboveOrEq != null) {
                if(lastVolatileEnergy >= vcConfig.energyAboveOrEq) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.energyBelow != null) {
                if(lastVolatileEnergy < vcConfig.energyBelow) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.superspeed != null) {
                if(lastVolatileSuperspeed == vcConfig.superspeed) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.firingMainGun != null) {
                if(lastVolatileFiringMainGun == vcConfig.firingMainGun) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(vcConfig.maneuvering != null) {
                if(lastVolatileManeuvering == vcConfig.maneuvering) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
        }

        return !booleanOr;
    }

    /// <summary>
    /// Walks nested or, not and and lists too; an AboveOrEq and a Below threshold map to the same
    /// point type, since the crossing test works for both.
    /// </summary>
    void AddVolatileCriticalPoints(SkillVolatileConditionConfig[] volatileConditions)
    {
        if (volatileConditions == null) return;
        foreach (SkillVolatileConditionConfig vcConfig in volatileConditions)
        {
            if (vcConfig.or != null) AddVolatileCriticalPoints(vcConfig.or);
            if (vcConfig.not != null) AddVolatileCriticalPoints(vcConfig.not);
            if (vcConfig.and != null) AddVolatileCriticalPoints(vcConfig.and);
            if (vcConfig.healthAboveOrEq != null) AddVolatileCriticalPoint(VolatileCriticalPointType.Health, (float) vcConfig.healthAboveOrEq);
            if (vcConfig.healthBelow != null) AddVolatileCriticalPoint(VolatileCriticalPointType.Health, (float) vcConfig.healthBelow);
            if (vcConfig.nearbyPlayersAboveOrEq != null) AddVolatileCriticalPoint(VolatileCriticalPointType.NearbyPlayers, (float) vcConfig.nearbyPlayersAboveOrEq);
            if (vcConfig.nearbyPlayersBelow != null) AddVolatileCriticalPoint(VolatileCriticalPointType.NearbyPlayers, (float) vcConfig.nearbyPlayersBelow);
            if (vcConfig.energyAboveOrEq != null) AddVolatileCriticalPoint(VolatileCriticalPointType.Energy, (float) vcConfig.energyAboveOrEq);
            if (vcConfig.energyBelow != null) AddVolatileCriticalPoint(VolatileCriticalPointType.Energy, (float) vcConfig.energyBelow);
            if (vcConfig.superspeed != null) volatileCriticalSuperspeed = true;
            if (vcConfig.firingMainGun != null) volatileCriticalFiringMainGun = true;
            if (vcConfig.maneuvering != null) volatileCriticalManeuvering = true;
        }
    }

    /// <summary>
    /// Points of the same type within 0.00001 of each other are stored once.
    /// </summary>
    void AddVolatileCriticalPoint(VolatileCriticalPointType type, float threshold)
    {
        foreach (VolatileCriticalPoint cp in volatileCriticalPoints)
        {
            if (cp.type != type) continue;
            if (Mathf.Abs((float) cp.threshold - (float) threshold) >= 0.00001f) continue;
            return;
        }
        volatileCriticalPoints.Add(new VolatileCriticalPoint()
        {
            type = type,
            threshold = threshold,
        });
    }

    private enum VolatileCriticalPointType {
        Health,
        Energy,
        NearbyPlayers,
    }

    /// <summary>
    /// volatileConditions1 comes from the skill and volatileConditions2 from the passive; both must
    /// match.
    /// </summary>
    private class ActiveStatMod {
        public SkillVolatileConditionConfig[] volatileConditions1;
        public SkillVolatileConditionConfig[] volatileConditions2;
        public StatMod statMod;
        public int level;
    }


    private class VolatileCriticalPoint {
        public VolatileCriticalPointType type;
        public float threshold;
    }

    /// <summary>
    /// volatileConditions2 comes from the trigger instead of a passive.
    /// </summary>
    public class ActiveTrigger {
        public SkillTriggerConfig triggerConfig;
        public SkillVolatileConditionConfig[] volatileConditions1;
        public SkillVolatileConditionConfig[] volatileConditions2;
        public SkillConfig skill;
        public SkillActionConfig action;
        public int level;
    }

    /// <summary>
    /// Runs one action when its volatile conditions match, the amount lies in [amountAboveOrEq,
    /// amountBelow) and its cooldown allows it. It applies health and energy changes, timed stat
    /// mods, icons, gun mounts and equip grants, then records the use time.
    /// </summary>
    void HandleActiveTrigger(ActiveTrigger trigger, float amount) {
        if (!CheckVolatileConditionMatch(trigger.volatileConditions1)) return;
        if (!CheckVolatileConditionMatch(trigger.volatileConditions2)) return;
        SkillTriggerConfig skillTrigger = trigger.triggerConfig;
        if(skillTrigger.amountAboveOrEq != null && amount < skillTrigger.amountAboveOrEq) return;
        if(skillTrigger.amountBelow != null && amount >= skillTrigger.amountBelow) return;
        SkillActionConfig action = trigger.action;
        if(action.cooldown != null) {
            // A missing entry gives 0, read as never used. Used at time 10 with duration 5 and
            // cooldown 20, the action is blocked until time 35; actions without a cooldown are
            // never blocked.
            float lastUsage = actionLastUseTime.GetDefault(action, 0);
            if(lastUsage > 0 && (lastUsage + action.duration + action.cooldown > Time.time)) {
                return;
            }
        }

        // This message is logged even when no unit is assigned and the method returns right after.
        if(!isServerRecord) Jot.Msg("skills", string.Format("Triggered action for skill '{0}'", TextMachine.GetSkillName(trigger.skill.id)));

        if(currentUnitScript == null) {
            return;
        }

        if(action.health != null && action.health != 0) {
            currentUnitScript.skillHealthChange(action.health.Value);
        }
        if(action.energy != null && action.energy != 0) {
            currentUnitScript.skillEnergyChange(action.energy.Value);
        }
        if(action.mods != null) {
            float health = currentUnitScript.getHealth();
            float energy = currentUnitScript.getEnergy();
            bool unitScriptStatsDirty = false;

            foreach(var skillMod in action.mods) {
                if(skillMod.statMod != null) {
                    List<TriggeredStatMod> list = triggeredStatMods.GetDefault(skillMod.statMod.name, null);
                    if(list == null) {
                        list = new List<TriggeredStatMod>();
                        triggeredStatMods.Add(skillMod.statMod.name, list);
                    }

                    bool foundRefreshableAction = false;
                    int currentStatModActionStacks = 0;
                    // With stacks 0 or less, a repeat trigger refreshes the matching entry's
                    // expiry and level instead of adding one. With stacks above 0, a new entry is
                    // added only while matching entries number fewer than stacks; expired ones
                    // still count until cleanup.
                    if(action.stacks <= 0) foreach(var triggeredStatMod in list) {
                        if(triggeredStatMod.action == action && triggeredStatMod.statMod == skillMod.statMod) {
                            // if it's the same action, the same stat mod, and a singular stack... we can "refresh" the duration on the stat mod and stop processing
                            triggeredStatMod.expires = Time.time + action.duration;
                            if(triggeredStatMod.level != trigger.level) {
                                triggeredStatMod.level = trigger.level;
                                currentUnitScript.WipeCachedStatMods(false);
                                unitScriptStatsDirty = true;
                            }
                            foundRefreshableAction = true;
                            break;
                        }
                    } else foreach(var triggeredStatMod in list) {
                        if(triggeredStatMod.action == action && triggeredStatMod.statMod == skillMod.statMod) {
                            // if it's the same action, and the same stat mod, then make sure we aren't breaking the allowable stacks
                            currentStatModActionStacks++;
                        }
                    }

                    if((action.stacks <= 0 && !foundRefreshableAction) || (action.stacks > 0 && (currentStatModActionStacks + 1 <= action.stacks))) {
                        list.Add(new TriggeredStatMod() {
                            action = action,
                            statMod = skillMod.statMod,
                            level = trigger.level,
                            expires = Time.time + action.duration,
                        });
                        currentUnitScript.WipeCachedStatMods(false);
                        unitScriptStatsDirty = true;
                    }
                }
                // Refresh mode replaces the skill mod's earlier icons; stack mode counts existing
                // icons for it and adds none once the count reaches stacks.
                if(IsClient && !string.IsNullOrEmpty(skillMod.effectIcon)) {
                    bool shouldAdd = true;
                    if(action.stacks <= 0) {
                        // it's a refresh... remove the old one
                        for(int i=0; i<triggeredSkillEffectIcons.Count; ++i) {
                            var effectIcon = triggeredSkillEffectIcons[i];
                            if(effectIcon == null || effectIcon.mod == skillMod) {
                                triggeredSkillEffectIcons.RemoveAt(i);
                                --i;
                            }
                        }
                    } else {
                        int currActions = 0;
                        for(int i=0; i<triggeredSkillEffectIcons.Count; ++i) {
                            var effectIcon = triggeredSkillEffectIcons[i];
                            if(effectIcon == null || effectIcon.mod == skillMod) {
                                ++currActions;
                            }
                        }
                        if(currActions >= action.stacks) {
                            // we should not add this effect icon... too many stacks!
                            shouldAdd = false;
                        }
                    }
                    if(shouldAdd) {
                        triggeredSkillEffectIcons.Add(new TriggeredSkillEffectIcon() {
                            mod = skillMod,
                            icon = skillMod.effectIcon,
                            timeStart = Time.time,
                            timeExpires = Time.time+action.duration,
                            timeCooldownFinished = Time.time + action.duration + (action.cooldown != null ? action.cooldown.Value : 0),
                        });
                        skillEffectIconsDirty = true;
                    }
                }
                // Timed gun mounts are matched by list reference; a repeat trigger only extends
                // expiry, and only a new entry marks the skill guns and fire mask dirty.
                if(skillMod.continuousGunMounts != null) {
                    bool refreshed = false;
                    foreach(TriggeredContinuousGunMounts tcgm in triggeredContinuousGunMounts)
                    {
                        if(tcgm.gunMounts == skillMod.continuousGunMounts) {
                            tcgm.expires = Time.time + action.duration;
                            refreshed = true;
                            break;
                        }
                    }
                    if(!refreshed) {
                        triggeredContinuousGunMounts.Add(new TriggeredContinuousGunMounts()
                        {
                            gunMounts = skillMod.continuousGunMounts,
                            expires = Time.time + action.duration,
                        });
                        currentUnitScript.MarkSkillGunsDirty();
                        cachedFireActionsDirty = true;
                    }
                }
                // Equip grants are matched by skill mod and tag; a repeat trigger extends the
                // expiry.
                if(!String.IsNullOrEmpty(skillMod.canEquip))
                {
                    bool refreshed = false;
                    foreach(TriggeredCanEquip tce in triggeredCanEquips)
                    {
                        if(tce.mod == skillMod && tce.canEquip == skillMod.canEquip) {
                            tce.expires = Time.time + action.duration;
                            refreshed = true;
                            break;
                        }
                    }
                    if(!refreshed) {
                        triggeredCanEquips.Add(new TriggeredCanEquip() {
                            mod = skillMod,
                            canEquip = skillMod.canEquip,
                            expires = Time.time + action.duration,
                        });
                    }
                }
            }
            // Health and energy are written back only if a stat-mod wipe happened above.
            if(unitScriptStatsDirty) {
                currentUnitScript.setHealth(health);
                currentUnitScript.setEnergy(energy);
            }
        }
        // Every trigger adds a new unbound entry; UpdateInstantGunMountInfosIfDirty binds it
        // later, and cleanup removes it once all its mounts run dry.
        if(action.instantGunMounts != null) {
            triggeredInstantGunMounts.Add(new TriggeredInstantGunMounts() {
                gunMounts = action.instantGunMounts,
                gunMountInfos = null,
            });
            currentUnitScript.MarkSkillGunsDirty();
            instantGunMountInfosDirty = true;
            cachedFireActionsDirty = true;
        }

        // Recorded for every action that got past the unit check, including ones with no mods, so
        // cooldowns apply to all of them.
        actionLastUseTime[action] = Time.time;
    }

    /// <summary>
    /// Returns true whenever the type has an action list, even if every action was filtered out,
    /// and OnTrigger reports on that basis.
    /// </summary>
    bool HandleAllActiveTrigger(SkillTriggerType type, float amount) {
        List<ActiveTrigger> triggers = activeTriggers.GetDefault(type, null);
        if(triggers != null) {
            foreach(var trigger in triggers) {
                HandleActiveTrigger(trigger, amount);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs the actions for a trigger type and, unless isLocalOnly is set, passes it on: a client
    /// reports it through GameClient, a server sends it to the player's peer when that id is valid,
    /// and a mirror only runs it locally.
    /// </summary>
    public void OnTrigger(SkillTriggerType type, float amount=0, bool isLocalOnly=false)
    {
        if(currentUnitScript == null) {
            return;
        }
        UpdateActiveSkillsIfDirty();
        if(currentUnitScript.IsClient) {
            if(HandleAllActiveTrigger(type, amount) && !isLocalOnly) {
                GameClient.Instance.ReportPlayerSkillTrigger(type, amount);
            }
        } else if(currentUnitScript.IsMirror) {
            HandleAllActiveTrigger(type, amount);
        } else if(currentUnitScript.IsServer) {
            if(HandleAllActiveTrigger(type, amount) && !isLocalOnly) {
                Copper.PeerId peerId = serverPlayerRecord.peerId;
                if(peerId.IsValid) {
                    GameServer.Instance.LocalPeer.SendToPeer(
                            peerId,
                            ChannelIndex.BaseReliable,
                            GeneratedDispatcher.Pack_TriggerPlayerSkill(type, amount)
                    );
                }
            }
        }
    }

    /// <summary>
    /// A timed stat mod from a triggered action; action and statMod together identify the entry for
    /// refresh and stack counting.
    /// </summary>
    private class TriggeredStatMod {
        public SkillActionConfig action;
        public StatMod statMod;
        public int level;
        public float expires;
    }

    /// <summary>
    /// Icon for a passive mod, shown according to the same two volatile condition sets as its mod.
    /// </summary>
    public class PassiveSkillEffectIcon {
        public SkillModConfig mod;
        public string icon;
        public SkillVolatileConditionConfig[] volatileConditions1;
        public SkillVolatileConditionConfig[] volatileConditions2;
    }
    /// <summary>
    /// Icon for a triggered mod with its start, expiry and cooldown end times.
    /// </summary>
    public class TriggeredSkillEffectIcon {
        public SkillModConfig mod;
        public string icon;
        public float timeStart;
        public float timeExpires;
        public float timeCooldownFinished;
    }
    /// <summary>
    /// Passive gun mounts, counted by GetFireActions only while both condition sets match.
    /// </summary>
    public class ActiveContinuousGunMounts {
        public List<GunMountConfig> gunMounts;
        public SkillVolatileConditionConfig[] volatileConditions1;
        public SkillVolatileConditionConfig[] volatileConditions2;
    }
    public class TriggeredContinuousGunMounts {
        public List<GunMountConfig> gunMounts;
        public float expires;
    }
    /// <summary>
    /// gunMountInfos stays null until bound to the unit's mounts.
    /// </summary>
    public class TriggeredInstantGunMounts {
        public List<GunMountConfig> gunMounts;
        public List<GunMountInfo> gunMountInfos;
    }

    private class ActiveCanEquip {
        public string canEquip;
        public SkillVolatileConditionConfig[] volatileConditions1;
        public SkillVolatileConditionConfig[] volatileConditions2;
    }
    private class TriggeredCanEquip {
        public SkillModConfig mod;
        public string canEquip;
        public float expires;
    }

    /// <summary>
    /// Removes null and expired entries from every triggered list. The return value is true only
    /// when triggered stat mods were removed; the other lists report through their dirty flags.
    /// Emptied stat lists stay in the dictionary.
    /// </summary>
    bool CleanupTriggeredStatMods() {
        bool cleanedEverything = false;
        foreach(KeyValuePair<String, List<TriggeredStatMod>> kvp in triggeredStatMods) {
            List<TriggeredStatMod> statModList = kvp.Value;
            for(int i=0; i<statModList.Count; ++i) {
                TriggeredStatMod tsm = statModList[i];
                if(tsm == null || tsm.statMod == null || tsm.expires <= Time.time) {
                    statModList.RemoveAt(i);
                    --i;
                    cleanedEverything = true;
                }
            }
        }
        for(int i=0; i<triggeredSkillEffectIcons.Count; ++i) {
            TriggeredSkillEffectIcon tsei = triggeredSkillEffectIcons[i];
            // Icons are removed only after both the effect expiry and the cooldown end have
            // passed.
            if(tsei == null || (tsei.timeExpires <= Time.time && tsei.timeCooldownFinished <= Time.time)) {
                triggeredSkillEffectIcons.RemoveAt(i);
                --i;
                skillEffectIconsDirty = true;
            }
        }
        for(int i=0; i<triggeredContinuousGunMounts.Count; ++i) {
            TriggeredContinuousGunMounts tcgm = triggeredContinuousGunMounts[i];
            if(tcgm == null || tcgm.expires <= Time.time) {
                triggeredContinuousGunMounts.RemoveAt(i);
                --i;
                cachedFireActionsDirty = true;
            }
        }
        for(int i=0; i<triggeredInstantGunMounts.Count; ++i) {
            TriggeredInstantGunMounts tigm = triggeredInstantGunMounts[i];
            bool toCleanup = tigm == null;
            if(!toCleanup) {
                // Unbound instant mounts are kept; bound ones are removed once none of their
                // mounts has ammo.
                if(tigm.gunMountInfos == null) continue; //we don't know yet
                bool hasAmmo=false;
                foreach(GunMountInfo gmi in tigm.gunMountInfos) {
                    if(gmi.CurrentAmmo() > 0) {
                        hasAmmo = true;
                        break;
                    }
                }
                toCleanup = !hasAmmo;
            }
            if(toCleanup) {
                triggeredInstantGunMounts.RemoveAt(i);
                --i;
                cachedFireActionsDirty = true;
            }
        }
        for(int i=0; i<triggeredCanEquips.Count; ++i) {
            TriggeredCanEquip tce = triggeredCanEquips[i];
            if(tce == null || tce.expires <= Time.time) {
                triggeredCanEquips.RemoveAt(i);
                --i;
            }
        }

        return cleanedEverything;
    }

    // return true if the requirement is met, or false if it's not
    public bool CheckGroupRequirementMatch(IPlayerData playerData, SkillGroupRequirementConfig[] reqs, bool booleanOr=false)
    {
        // Same AND/OR/not rules as CheckConditionMatch, for skill group unlocks: the pilot's own
        // level, and the highest level reached on a plane class (0 when playerData is null).
        if (reqs == null) return true;

        foreach(SkillGroupRequirementConfig sgReq in reqs) {
            if(sgReq.or != null) {
                if(CheckGroupRequirementMatch(playerData, sgReq.or, true)) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(sgReq.not != null) {
                if(!CheckGroupRequirementMatch(playerData, sgReq.not, false)) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(sgReq.and != null) {
                if(CheckGroupRequirementMatch(playerData, sgReq.and, false)) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(sgReq.pilotLevelAboveOrEq != null) {
                if(level >= sgReq.pilotLevelAboveOrEq) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
            if(sgReq.classLevelReached != null) {
                SkillGroupClassLevelRequirement cReq = sgReq.classLevelReached;
                int reachedLevel = playerData == null ? 0 : playerData.GetHighestLevelReached(cReq.planeClass);
                if(reachedLevel >= cReq.level) {
                    if(booleanOr) return true;
                } else {
                    if(!booleanOr) return false;
                }
            }
        }

        return !booleanOr;
    }

    /// <summary>
    /// Returns null when the change is allowed, otherwise a localized error message. Checks run in
    /// order: unknown skill or group, group requirements, max level; lowering is then allowed, as
    /// is raising when cheat is set; otherwise the net point cost must fit the points available.
    /// </summary>
    public string GetSkillChangeError(string id, int targetLevel) {
        int level = skills.GetDefault(id, 0);

        // A negative target is treated as 0.
        if(targetLevel < 0) targetLevel = 0;
        SkillConfig skillConfig = SBConfig.Instance.GetSkillConfig(id);
        if(skillConfig == null) {
            return string.Format(TextMachine.GetUI("pilot_school_notify_error_generic"), TextMachine.GetSkillName(id));
        }
        SkillTreeConfig stc = SBConfig.Instance.skillTreeConfig;
        SkillGroupConfig group = stc.GetGroupForSkill(id);
        if(group == null) {
            return string.Format(TextMachine.GetUI("pilot_school_notify_error_generic"), TextMachine.GetSkillName(id));
        }
        if(!CheckGroupRequirementMatch(currentPlayerData, group.requirements, false)) {
            return string.Format(TextMachine.GetUI("pilot_school_notify_error_group_reqs"), TextMachine.GetSkillGroupName(group.id));
        }
        if(targetLevel > skillConfig.maxLevel) {
            return string.Format(TextMachine.GetUI("pilot_school_notify_error_max_level"), TextMachine.GetSkillName(id), skillConfig.maxLevel);
        }
        if(targetLevel < level) {
            return null;
        }
        if(cheat) {
            return null;
        }

        // Raising a skill counts the other skills already held in its group as freed, at the same
        // cost formula as GetSkillPointsUsed, since a group keeps only one of its skills after
        // sanitizing.
        int costChange = 0;
        if(targetLevel > level) {
            foreach(string otherId in group.skills) {
                if(otherId == id) continue;
                if(skills.ContainsKey(otherId)) {
                    SkillConfig otherConfig = SBConfig.Instance.GetSkillConfig(otherId);
                    int otherLevel = skills.GetDefault(otherId, 0);
                    costChange -= otherConfig.cost + otherConfig.GetCostPerLevel() * (otherLevel - 1);
                }
            }
        }

        // Climbs one level at a time: the step from 0 costs the base cost, each later step the
        // per-level cost. From 0 to 3 with base 2 and per level 1 that is 4; with a group partner
        // worth 4 the net change is 0.
        while(level != targetLevel) {
            if(level < targetLevel) {
                if(level <= 0) {
                    costChange += skillConfig.cost;
                    level = 1;
                } else {
                    costChange += skillConfig.GetCostPerLevel();
                    ++level;
                }
            } else {
                if(targetLevel <= 0) {
                    costChange -= skillConfig.cost;
                    level = 0;
                } else {
                    costChange -= skillConfig.GetCostPerLevel();
                    --level;
                }
            }
        }

        if(skillPointsAvailable < costChange) {
            return string.Format(TextMachine.GetUI("pilot_school_notify_error_points"), TextMachine.GetSkillName(id));
        }

        return null;
    }

    /// <summary>
    /// Resets to a fresh pilot: level 1, 0 xp, one empty loadout selected, skills refreshed, and a
    /// history holding a single new Start entry.
    /// </summary>
    public void WipeLocally() {
        this._xp = 0;
        this._level = 1;
        this.skillLoadouts.Clear();
        this.skillLoadouts.Add(new Dictionary<string, int>());
        this._skillLoadoutIndex = 0;
        RefreshSkills();
        this.history.Clear();
        InitHistory();
    }

    /// <summary>
    /// Sanitizes only the selected loadout; SanitizeAllSkills covers every stored loadout.
    /// </summary>
    private void SanitizeSkills() {
        SanitizeSkills(skills);
    }
    private void SanitizeAllSkills() {
        foreach(Dictionary<string, int> l in skillLoadouts) {
            SanitizeSkills(l);
        }
    }
    /// <summary>
    /// Removes unknown skills, levels of 0 or less, skills without a group and skills whose group
    /// requirements fail, and caps levels at the max. If two skills of one group are present, every
    /// skill of that group is removed: {a:1, b:2} in group {a, b} loses both.
    /// </summary>
    private void SanitizeSkills(Dictionary<string,int> skills) {
        HashSet<string> toRemove = new HashSet<string>();
        HashSet<string> toObey = new HashSet<string>();

        SkillTreeConfig stc = SBConfig.Instance.skillTreeConfig;
        // Ids are collected first and removed after the loop, since removing from a Dictionary
        // while foreach enumerates it throws.
        foreach(KeyValuePair<String, int> kvp in skills) {
            var id = kvp.Key;
            int level = kvp.Value;
            var sconfig = SBConfig.Instance.GetSkillConfig(id);
            if(sconfig == null || level <= 0) {
                toRemove.Add(id);
            } else {
                if(level > sconfig.maxLevel) {
                    toObey.Add(id);
                }
                SkillGroupConfig group = stc.GetGroupForSkill(id);
                if(group == null) {
                    toRemove.Add(id);
                } else if(!CheckGroupRequirementMatch(currentPlayerData, group.requirements, false)) {
                    toRemove.Add(id);
                } else {
                    bool hasOtherInGroup = false;
                    foreach(string otherId in group.skills) {
                        if(otherId == id) continue;
                        if(skills.ContainsKey(otherId)) {
                            hasOtherInGroup = true;
                            break;
                        }
                    }
                    if(hasOtherInGroup) {
                        foreach(string otherId in group.skills) {
                            toRemove.Add(otherId);
                        }
                    }
                }
            }
        }

        if(toRemove.Count > 0 || toObey.Count > 0) {
            foreach(String id in toRemove) {
                Jot.Warn("Sanitized pilot skill", id, "(removed)");
                skills.Remove(id);
            }
            foreach(String id in toObey) {
                // Skills already removed above are not re-added by the level cap.
                if(!skills.ContainsKey(id)) continue;
                var sconfig = SBConfig.Instance.GetSkillConfig(id);
                skills[id] = sconfig.maxLevel;
                Jot.Warn("Sanitized pilot skill", id, "(limited level)");
            }
            // The reference check recounts points only when the sanitized dictionary is the
            // selected loadout.
            if(this.skills == skills) {
                UpdateSkillPointsUsed();
            }
        }
    }

    /// <summary>
    /// Sets the level without a history entry or skill recheck, unlike LevelUp.
    /// </summary>
    public void SetLevel(int newLevel)
    {
        _level = newLevel;
    }

    public void LevelUp()
    {
        ++_level;
        history.Add(new PilotHistoryItem()
        {
            date = DateTime.UtcNow,
            type = PilotHistoryType.LevelUp,
            dataString = null,
            dataInt = _level,
        });
    }

    /// <summary>
    /// Keeps one personal-best xp record: the first PilotXpRecord found is replaced by an appended
    /// new record only when the new gain is higher. With a best of 80, a gain of 100 replaces it
    /// and a gain of 50 adds nothing.
    /// </summary>
    public void TrackPilotXPGained(int pilotXpGained)
    {
        PilotHistoryItem topPilotXp = null;
        foreach (PilotHistoryItem item in history)
        {
            if (item.type == PilotHistoryType.PilotXpRecord)
            {
                topPilotXp = item;
                break;
            }
        }
        if (topPilotXp == null || topPilotXp.dataInt < pilotXpGained)
        {
            history.Add(new PilotHistoryItem()
            {
                date = DateTime.UtcNow,
                type = PilotHistoryType.PilotXpRecord,
                dataString = null,
                dataInt = pilotXpGained,
            });
            if (topPilotXp != null)
            {
                history.Remove(topPilotXp);
            }
        }
    }

    /// <summary>
    /// Always false for this type.
    /// </summary>
    public bool IsDirty { get { return false; } }

    /// <summary>
    /// Reflects the last rebuild; this does not call UpdateActiveSkillsIfDirty.
    /// </summary>
    public bool IsSkillActive(string id)
    {
        return activeSkillIds.Contains(id);
    }

    /// <summary>
    /// Temporarily sets the level to each rank to test the group requirements, then restores it.
    /// Returns true only when they pass at rank1 and fail at rank0: with a requirement of pilot
    /// level 5, ranks 4 and 5 give true.
    /// </summary>
    public bool IsGroupUnlockedWithPilotLevelUp(SkillGroupConfig group, int rank0, int rank1)
    {
        ObscuredInt originalLevel = _level;

        _level = rank1;
        bool true1 = CheckGroupRequirementMatch(currentPlayerData, group.requirements, false);

        _level = rank0;
        bool true0 = true1 && CheckGroupRequirementMatch(currentPlayerData, group.requirements, false);

        _level = originalLevel;

        return true1 && !true0;
    }

    /// <summary>
    /// Stores what a mirror copy carries (see CloneForMirror): numbers as statistics, the skill
    /// loadouts and the portrait as text.
    /// </summary>
    public void SaveInto(Allera.Character storage) {
        storage.id = characterId;
        storage.type = Persist.TAG_PILOT;
        // The ObscuredInt values convert implicitly to the ints stored in statistics.
        storage.statistics["level"] = _level;
        storage.statistics["xp"] = _xp;
        storage.statistics["skillLoadoutIndex"] = _skillLoadoutIndex;
        storage.statistics["xpOfLastCurrencyUpdate"] = xpOfLastCurrencyUpdate;
        storage.statistics["currencyGainedViaXp"] = currencyGainedViaXp;
        // All loadouts are stored as one JSON list of id-to-level maps; a null portrait is stored
        // as null.
        storage.characterdata["skillLoadouts"] = LitJson.JsonMapper.ToJson(skillLoadouts);
        storage.characterdata["portrait"] = portrait == null ? null : portrait.Serialize();
    }

    /// <summary>
    /// Values missing from the record keep what the pilot has.
    /// </summary>
    public void LoadFrom(Allera.Character storage) {
        characterId = storage.id;
        // Each missing statistic falls back to the pilot's current value through GetDefault.
        _level = storage.statistics.GetDefault("level", (int)_level);
        _xp = storage.statistics.GetDefault("xp", (int)_xp);
        xpOfLastCurrencyUpdate = storage.statistics.GetDefault("xpOfLastCurrencyUpdate", (int)xpOfLastCurrencyUpdate);
        currencyGainedViaXp = storage.statistics.GetDefault("currencyGainedViaXp", (int)currencyGainedViaXp);

        string loadouts = storage.characterdata.GetDefault("skillLoadouts", null);
        if (loadouts != null) {
            // A stored loadout list replaces the current one entirely; without one, the current
            // list stays.
            skillLoadouts = LitJson.JsonMapper.ToObject<List<Dictionary<string, int>>>(loadouts);
        }
        // Set through the property after the loadouts, so the index is checked against the new
        // list: an index of 3 with two loadouts becomes 0, and a changed index triggers
        // RefreshSkills.
        skillLoadoutIndex = storage.statistics.GetDefault("skillLoadoutIndex", _skillLoadoutIndex);
        string serializedPortrait;
        // The portrait is replaced only when the key exists in characterdata.
        if (storage.characterdata.TryGetValue("portrait", out serializedPortrait)) {
            portrait = Portrait.FromString(serializedPortrait);
        }
        // Recounts skill points for the loaded loadout.
        UpdateAfterUnpacking();
    }
}
