using System.Collections.Generic;
using Backend;
using Allera;
using VeldeNia.Common;
using UnityEngine;

// PlayerRecord is the class which stores runtime data of the player, or client.
public class PlayerRecord {
  /// <summary>
  /// Runtime state for one connected player, on the client or the server.
  /// </summary>
  public Copper.PeerId peerId;
  // Might be null, for example when idle.
  public PlayerData playerData;
  public GeneralID accountId;
  public string sessionTicket;
  public GameObject unit;
  public Entity entity;
  public UTask loginSyncTask;
  private bool m_isServerRecord;
  public string activeCharacterId;
  public string activePlaneClassId;
  public string runId;
  public ChatRateLimiter chatRateLimiter;
  public int watchingAI;
  // Server only: a spectator's viewpoint moves where the player asks; /serverperf sends the
  // server's frame stats.
  public bool isSpectator;
  public bool receivesServerStats;

  // Server only.
  public HashSet<Point> terrainTilesSeen;

  public string clientVersion;

  private Pilot pilot {
    get { return (playerData == null)? null : playerData.pilot; }
  }

  public BuffList buffs {
    get { return (playerData == null)? null : playerData.buffs; }
  }

  public PlayerRecord(bool isServerRecord) {
    this.m_isServerRecord = isServerRecord;
    unit = null;
    activeCharacterId = null;

    // Only server records get seen-tile tracking and a chat rate limiter; both stay null on the
    // client.
    if (isServerRecord) {
      terrainTilesSeen = new HashSet<Point>();
      chatRateLimiter = new ChatRateLimiter(1.1f);
    }
  }

  // May return null if no current plane exists, like at the login screen.
  public virtual PlaneRecord currentPlaneRecord {
    get {
      // Needs playerData whenever activeCharacterId is set.
      return (string.IsNullOrEmpty(activeCharacterId))? null : playerData.GetPlaneRecord(activeCharacterId);
    }
  }

  // Call this only when the current active UnitScript/DefaultScript changes, not to re-assign state.
  public void SetUnit(GameObject unit, Entity ent) {
    this.unit = unit;
    this.entity = ent;
    // When no entity is passed it is taken from the unit, so unit must not be null then.
    if (entity == null) entity = unit.GetComponent<Entity>();

    var unitScript = entity as UnitScript;
    if (pilot != null) pilot.AssignUnitScript(unitScript, currentPlaneRecord, playerData);
    if (buffs != null) buffs.LinkUnitScript(unitScript, activeCharacterId);
  }

  public void ClearUnit() {
    // The entity is cast to PlayerScript here but to UnitScript in SetUnit.
    var playerScript = entity as PlayerScript;

    if (pilot != null) pilot.UnAssignUnitScript(playerScript);
    if (buffs != null) buffs.ClearLinkedUnitScript(playerScript);
    unit = null;
    entity = null;
  }

  // Might return null.
  public string GetPlayerNameOrDefault(string def) {
    if (playerData == null) return def;
    if (playerData.playerName == null) return def;

    return playerData.playerName;
  }

  // May return null / not found if there is no player data.
  public Portrait GetPortraitOrNull() {
    return (playerData != null && playerData.pilot != null) ? playerData.pilot.portrait : null;
  }

  // Might return null.
  public Pilot GetPilot() {
    return pilot;
  }

  public int pilotXpOfLastCurrencyUpdate
  {
    // These pilot properties need a pilot, unlike pilotLevel which returns 0 without one.
    get { return pilot.xpOfLastCurrencyUpdate; }
    set { pilot.xpOfLastCurrencyUpdate = value; }
  }

  public int pilotCurrencyGainedViaXp
  {
    get { return pilot.currencyGainedViaXp; }
    set { pilot.currencyGainedViaXp = value; }
  }

  // NOTE: This set operation does not persist, so it will need to be manually pulled out and saved.
  // This is being done at the moment so we can separate out the DB logic and update scripts can be general.
  public int pilotXp
  {
    get { return pilot.xp; }
    set { pilot.setXpWithoutPersisting(value); }
  }

  public int pilotLevel
  {
    get { return (playerData == null || playerData.pilot == null) ? 0 : playerData.pilot.level; }
  }

  public bool IsLoginInProgress {
    get { return loginSyncTask != null && !loginSyncTask.IsCompleted; }
  }

  public void LevelUpPilot() {
    pilot.LevelUp();
  }

  public void LevelUpPlane() {
    if (currentPlaneRecord == null) return;
    // Pilot and plane levels track separately since Xp sharing.
    currentPlaneRecord.level += 1;
  }

  public void SetPilotLevelDirectly(int newLevel) {
    pilot.SetLevel(newLevel); // Did not call LevelUp because no rewards to add
  }

  public void UpdateInventory() {
  }

  #region Useful helper methods
  /// <summary>
  /// Tier for a level: a tier row at exactly this level gives its tier, and a row below it gives
  /// tier + 1; the highest wins. With rows (level 5, tier 1) and (level 10, tier 2), level 5 is
  /// tier 1, level 7 is tier 2 and level 12 is tier 3. Levels below 1 give 0.
  /// </summary>
  public static int PlayerPlaneTierByLevel(int level) {

    if (level < 1) return 0;

    var tiers = SBConfig.Instance.GetGlobalConfig().playerTiers;
    var finalTier = 0;

    // If there is more than one tier per level, player gets the last tier for the level they are on.
    for (int i = 0; i < tiers.Length; ++i) {
      if (tiers[i].level <= level) {
        var newAttemptedTier = tiers[i].tier + (tiers[i].level >= level ? 0 : 1);
        if (finalTier < newAttemptedTier) {
          finalTier = newAttemptedTier;
        }
      }
    }

    return finalTier;
  }

  /// <summary>
  /// First row whose tier is at least the asked tier gives its level, which assumes rows ordered by
  /// tier; past the last row the level is 20.
  /// </summary>
  public static int PlayerPlaneLevelByTier(int tier) {
    if (tier < 0) return 1;

    var tiers = SBConfig.Instance.GetGlobalConfig().playerTiers;

    for (int i = 0; i < tiers.Length; ++i) {
      if (tiers[i].tier >= tier) {
        return tiers[i].level;
      }
    }

    return 20;
  }
  #endregion

  public override string ToString() {
    return string.Format("PlayerRecord({0}, {1})", accountId, (playerData != null) ? playerData.playerName : "NO-DATA");
  }
}
