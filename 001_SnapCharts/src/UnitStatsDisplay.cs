/*
 * Keeps a pooled set of on-screen stat widgets (health, steam and ammo meters, name label, badges,
 * element icon and a world-space reload indicator) in step with the units near the local player.
 * LateUpdate gates on rendering and fade state, then UpdateCurrentUnits runs three phases. It adds
 * widgets for listed units within range, removes widgets whose unit left the list, moved out of
 * range or lost its transform, then refreshes every remaining widget. Widgets are tracked in
 * spawnedUnits; their transforms come from the "UI" SpawnPool and their bookkeeping objects from
 * poolUnitStats, and RemoveUnit returns both. The local player's own widget takes a separate path
 * that also drives steam, ammo and reload feedback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using PathologicalGames;
using Smooth.Algebraics;
using VeldeNia.Common;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

public class UnitStatsDisplay : MonoBehaviour
{
    /// <summary>
    /// AddUnit picks enemyStatsPrefab for units off the player team, selfStatsPrefab for the local
    /// player's unit and otherStatsPrefab for every other player-team unit.
    /// </summary>
    public Transform selfStatsPrefab;
    /// <summary>
    /// Besides being spawned for the local player, this prefab's localScale is the full-size
    /// reference that UpdateAmmoMeter scales the reload indicator against.
    /// </summary>
    public Transform selfReloadPrefab;
    public Transform enemyStatsPrefab;
    public Transform otherStatsPrefab;

    /// <summary>
    /// Screen widgets are parented here, and the camera found above it maps viewport points into
    /// this space; WorldParent instead holds the reload indicator, which is placed in world
    /// coordinates.
    /// </summary>
    public Transform UIParent;
    public Transform WorldParent;
    /// <summary>
    /// These twenty sprites are only read once, in Awake, to fill elementalSprites with one entry
    /// per effect type and category.
    /// </summary>
    public Sprite BurnWeakness;
    public Sprite SlowWeakness;
    public Sprite LightningWeakness;
    public Sprite PoisonWeakness;
    public Sprite WaterWeakness;
    public Sprite BurnWeak;
    public Sprite SlowWeak;
    public Sprite LightningWeak;
    public Sprite PoisonWeak;
    public Sprite WaterWeak;
    public Sprite BurnResist;
    public Sprite SlowResist;
    public Sprite LightningResist;
    public Sprite PoisonResist;
    public Sprite WaterResist;
    public Sprite BurnArmor;
    public Sprite SlowArmor;
    public Sprite LightningArmor;
    public Sprite PoisonArmor;
    public Sprite WaterArmor;

    public Dictionary<Tup<EffectType, ElementCategory>, Sprite> elementalSprites;
    
    /// <summary>
    /// Scratch collections reused every frame so the per-frame passes do not allocate; tempUnits is
    /// also the list that GetUnits hands back.
    /// </summary>
    private List<UnitScript> tempUnits = new List<UnitScript>(200);
    private HashSet<Entity> tempEntitySet = new HashSet<Entity>();
    private List<KeyValuePair<Entity, UnitStats>> tempRemoveUnits = new List<KeyValuePair<Entity, UnitStats>>(100);
    /// <summary>
    /// One entry per displayed entity; AddUnit and RemoveUnit are the only places that add or
    /// remove entries, and both spawn or despawn the pooled transform alongside.
    /// </summary>
    private Dictionary<Entity, UnitStats> spawnedUnits = new Dictionary<Entity, UnitStats>();
    private ObjectPool<UnitStats> poolUnitStats = new ObjectPool<UnitStats>(() => new UnitStats());
    /// <summary>
    /// Looked up lazily in LateUpdate, so AddUnit and RemoveUnit rely on LateUpdate having run at
    /// least once with rendering on.
    /// </summary>
    private SpawnPool pool;

    /// <summary>
    /// Per-widget state: references to the spawned widget's parts, the unit it follows, the label
    /// text and its fade tweens, the animator state and the cached badge level.
    /// </summary>
    private class UnitStats
    {
        public Transform transform;
        public UnitScript unitScript;
        public bool isSelf;
        public IStatMeter health;
        public IStatMeter steam;
        public IStatMeter ammo;
        public UIBadges badges;
        public SpriteRenderer outOfSteamSpriteRenderer;
        public SpriteRenderer elementSpriteRenderer;
        public Image elementImage;
        public Transform nameTrf;
        public MultiText multiText = new MultiText();
        public string nameStr;
        public bool isNameShown;
        public string animationState;
        public Animator animator;
        public int pilotLevel;
        public Transform reloadTrf;

        /// <summary>
        /// Starts at -1 so the first SetBadgeRank call for any non-negative level is not skipped by
        /// the equality check.
        /// </summary>
        private int lastPlayerLevel = -1;

        /// <summary>
        /// Target color that ShowName fades the label to; HideName fades to the same color with
        /// alpha 0.
        /// </summary>
        public Color conColor = Color.white;

        /// <summary>
        /// Reset sets -1 and AddUnit then sets 5; the per-frame pass for non-self widgets writes it
        /// as the local z of the health meter, label and element icon.
        /// </summary>
        public float zHeight = -1;

        public UnitStats()
        {
        }

        /**
         * The UnitStats pool can end up keeping a reference to unitScript after it's dead, causing some updates to
         * happen on the pooled UnitStats even after removal from stats display. Calling SetNull in the RemoveUnit call stack
         * sets them all to null, so mutations later won't do anything if it happens after removal
         */
        public void SetNull() {
            transform = null;
            unitScript = null;
            isSelf = false;
            health = null;
            steam = null;
            ammo = null;
            badges = null;
            outOfSteamSpriteRenderer = null;
            elementSpriteRenderer = null;
            elementImage = null;
            nameTrf = null;
            multiText.Force("", Color.white);
            nameStr = null;
            isNameShown = false;
            conColor = Color.white;
            animator = null;
            zHeight = -1;
            reloadTrf = null;
            pilotLevel = 0;
        }

        /// <summary>
        /// Prepares a pooled UnitStats for a new unit. Killing the name tweens first means a
        /// pending HideName completion cannot later deactivate the freshly reused label. The label
        /// is left active but fully transparent, so a later ShowName fades it in from alpha 0.
        /// </summary>
        public void Reset()
        {
            DOTween.Kill(this);
            isNameShown = false;
            if (multiText.gameObject != null)
            {
                multiText.color = UnitStatsDisplay.clearWhite;
                multiText.gameObject.SetActive(true);
            }

            isSelf = false;
            conColor = Color.white;
            zHeight = -1;
            animationState = null;
            lastPlayerLevel = -1;
        }

        /// <summary>
        /// Shows the label at full white at once. The kill comes after the color is set, so any
        /// running fade stops, and a pending HideName completion, which would deactivate the label,
        /// never runs.
        /// </summary>
        public void ShowNameNow()
        {
            isNameShown = true;
            if (multiText.gameObject != null)
            {
                multiText.color = Color.white;
                multiText.gameObject.SetActive(true);
            }

            DOTween.Kill(this);
        }

        /// <summary>
        /// Fades from the label's current color to conColor over 0.25 seconds, so a label caught
        /// mid fade-out resumes from its current alpha. The isNameShown guard keeps repeated
        /// per-frame calls from restarting the tween.
        /// </summary>
        public void ShowName()
        {
            if (isNameShown)
                return;

            isNameShown = true;
            if (multiText.gameObject != null)
                multiText.gameObject.SetActive(true);

            DOTween.Kill(this);
            DOTween.To(GetNameColor, SetNameColor, conColor, 0.25f)
                .SetId(this);
        }

        /// <summary>
        /// Timeline: the fade waits 0.5 seconds, then takes 0.25 seconds to reach alpha 0, so the
        /// label is deactivated 0.75 seconds after the call unless ShowName, ShowNameNow or Reset
        /// kills the tween first.
        /// </summary>
        public void HideName()
        {
            if (!isNameShown)
                return;

            isNameShown = false;

            DOTween.Kill(this);

            DOTween.To(GetNameColor, SetNameColor, conColor.SetA(0), 0.25f)
                .SetId(this)
                .SetDelay(0.5f)
                .OnComplete(() =>
                {
                    if (multiText.gameObject != null)
                        multiText.gameObject.SetActive(false);
                });
        }

        /// <summary>
        /// Getter and setter used by the tweens; with no label object the getter returns white and
        /// the setter does nothing, so the tween still runs without touching anything.
        /// </summary>
        private Color GetNameColor() {
            return multiText.gameObject != null ? multiText.color : Color.white;
        }

        private void SetNameColor(Color color) {
            if (multiText.gameObject != null) {
                multiText.color = color;
            }
        }

        public void ClearName()
        {
            SetName(string.Empty);
        }

        /// <summary>
        /// Uses the level-bearing format when plane levels are shown globally, when the unit is the
        /// local player's or when it is off the player team. The name text comes from the stored
        /// unitScript's template, while the level comes from the argument's capped tier.
        /// </summary>
        public void SetNameOfUnit(UnitScript unitScript)
        {
            PlayerRecord pr = GameClient.Instance.GetLocalPlayerRecord();

            bool isLocalPlayerUnit = pr != null && pr.entity != null && unitScript.shortId == pr.entity.shortId;

            bool isEnemy = unitScript.team != Team.playerTeam;

            SetName(string.Format(TextMachine.GetUI(
                UnitStatsDisplay.ShowPlaneLevel() || isLocalPlayerUnit || isEnemy ? "unit_label_format" : "unit_label_no_level_format"),
                TextMachine.GetUnitName(this.unitScript.templateName),
                PlayerRecord.PlayerPlaneLevelByTier(unitScript.unitConfig.cappedTier)
            ));
        }

        public void SetNameOfPlayer(RemotePlayerData rpd, UnitScript us)
        {
            SetName(rpd.GetLabelWithFlair(us));
        }

        /// <summary>
        /// Player data looked up by the unit's account id takes priority; units without it fall
        /// back to the template-based label.
        /// </summary>
        public void SetNameOfPlayerOrUnit(UnitScript unitScript)
        {
            RemotePlayerData rpd = GameClient.Instance.GetPlayerData(unitScript.playerAccountId);
            if (rpd != null)
            {
                SetNameOfPlayer(rpd, unitScript);
            }
            else
            {
                SetNameOfUnit(unitScript);
            }
        }

        /// <summary>
        /// Skipping identical strings avoids reassigning the label text every frame, since several
        /// paths call this on each pass.
        /// </summary>
        private void SetName(string newName)
        {
            if (newName == nameStr)
                return;

            nameStr = newName;
            multiText.text = newName;
        }

        /// <summary>
        /// Returns early when the animator is missing or inactive, which also leaves animationState
        /// unchanged. The trigger is set on every call, but the immediate Animator.Update(0) only
        /// runs when the state actually changes, so the switch shows this frame rather than the
        /// next.
        /// </summary>
        [SuppressMessage("ReSharper", "Unity.ExpensiveCode")]
        public void SetAnimationState(string state)
        {
            if (animator == null || !animator.isActiveAndEnabled || !animator.gameObject.activeInHierarchy)
                return;

            var shouldUpdateStateOnSet = state != animationState;

            if (shouldUpdateStateOnSet)
            {
                animationState = state;
            }

            animator.SetTrigger(state);
            if (shouldUpdateStateOnSet)
            {
                // trigger the animation controller immediately to change the state without waiting for the next frame
                animator.Update(0);
            }
        }

        /// <summary>
        /// Skips work when badges are absent or the level matches the last one applied; the badge
        /// string is only rebuilt when the level changes, including a change to 0 when badges are
        /// turned off.
        /// </summary>
        public void SetBadgeRank(int playerLevel)
        {
            if (badges == null || (lastPlayerLevel == playerLevel))
                return;
            
            lastPlayerLevel = playerLevel;
            badges.SetBadgesFromString(SBConfig.Instance.GetRankBadges(playerLevel));
        }
    }

    /// <summary>
    /// Transparent white: used as the starting color for the name label and element icon so they
    /// can fade in.
    /// </summary>
    public static Color clearWhite = new Color(1, 1, 1, 0);

    /// <summary>
    /// Builds the lookup used by updateElementStatus: five effect types times four categories gives
    /// twenty keys, each mapped to the matching serialized sprite.
    /// </summary>
    void Awake()
    {
        elementalSprites = new Dictionary<Tup<EffectType, ElementCategory>, Sprite>
        {
            
            {Tup.Create(EffectType.Burn, ElementCategory.Weakness), BurnWeakness},
            {Tup.Create(EffectType.Slow, ElementCategory.Weakness), SlowWeakness},
            {Tup.Create(EffectType.Lightning, ElementCategory.Weakness), LightningWeakness},
            {Tup.Create(EffectType.Poison, ElementCategory.Weakness), PoisonWeakness},
            {Tup.Create(EffectType.Water, ElementCategory.Weakness), WaterWeakness},
            
            {Tup.Create(EffectType.Burn, ElementCategory.Weak), BurnWeak},
            {Tup.Create(EffectType.Slow, ElementCategory.Weak), SlowWeak},
            {Tup.Create(EffectType.Lightning, ElementCategory.Weak), LightningWeak},
            {Tup.Create(EffectType.Poison, ElementCategory.Weak), PoisonWeak},
            {Tup.Create(EffectType.Water, ElementCategory.Weak), WaterWeak},
            
            {Tup.Create(EffectType.Burn, ElementCategory.Resist), BurnResist},
            {Tup.Create(EffectType.Slow, ElementCategory.Resist), SlowResist},
            {Tup.Create(EffectType.Lightning, ElementCategory.Resist), LightningResist},
            {Tup.Create(EffectType.Poison, ElementCategory.Resist), PoisonResist},
            {Tup.Create(EffectType.Water, ElementCategory.Resist), WaterResist},
            
            {Tup.Create(EffectType.Burn, ElementCategory.Armor), BurnArmor},
            {Tup.Create(EffectType.Slow, ElementCategory.Armor), SlowArmor},
            {Tup.Create(EffectType.Lightning, ElementCategory.Armor), LightningArmor},
            {Tup.Create(EffectType.Poison, ElementCategory.Armor), PoisonArmor},
            {Tup.Create(EffectType.Water, ElementCategory.Armor), WaterArmor},
        };
    }

    /// <summary>
    /// All widget work is skipped when rendering is disabled or this instance is not a client.
    /// </summary>
    public void LateUpdate()
    {
        if (!GlobalConfig.doesRender)
            return;

        if (!GameClient.Instance.IsClient)
            return;

        // While faded to black the UI parent is hidden and every widget is returned to its pools,
        // so units are re-added from scratch once the fade ends.
        bool shouldRender = !GameClient.Instance.IsFadedToBlack();
        if (UIParent.gameObject.activeSelf != shouldRender)
        {
            UIParent.gameObject.SetActive(shouldRender);
        }

        if (!shouldRender)
        {
            Clear();
            return;
        }
        if (pool == null)
        {
            pool = PoolManager.Pools["UI"];
        }

        UpdateCurrentUnits();
    }

    /// <summary>
    /// Keys are copied to a scratch list before removal because RemoveUnit deletes from
    /// spawnedUnits, which cannot change while it is being enumerated.
    /// </summary>
    public void Clear()
    {
        tempRemoveUnits.Clear();
        foreach (var kvp in spawnedUnits)
        {
            tempRemoveUnits.Add(kvp);
        }

        for (int i = 0; i < tempRemoveUnits.Count; i++)
        {
            RemoveUnit(tempRemoveUnits[i].Key);
        }
    }

    /// <summary>
    /// True when the preference asks for ranks or the connected scenario name matches the fixed
    /// one, case-insensitively; a boss fight always turns it off.
    /// </summary>
    public static bool ShowPilotRank()
    {
        GameClient c = GameClient.Instance;
        bool show = c.Preferences.AlwaysShowPlayerRanks || c.ConnectedServerScenario.Equals("nexus", StringComparison.OrdinalIgnoreCase);
        return show && !SteambirdsAudioMixer.bossFight;
    }

    /// <summary>
    /// Never still returns true in the one fixed scenario; HideDuringBossBattles is true outside
    /// boss fights; Always is true; any other enum value throws.
    /// </summary>
    public static bool ShowPlaneLevel()
    {
        GameClient c = GameClient.Instance;

        switch (c.Preferences.PlayerPlaneLevelVisibilityMode)
        {
            case ClientPreferences.PlayerPlaneLevelVisibility.Never:
                return c.ConnectedServerScenario.Equals("nexus", StringComparison.OrdinalIgnoreCase);
            case ClientPreferences.PlayerPlaneLevelVisibility.HideDuringBossBattles:
                return !SteambirdsAudioMixer.bossFight;
            case ClientPreferences.PlayerPlaneLevelVisibility.Always:
                return true;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Compares squared distance with 20 * 20 = 400 to avoid a square root: a unit 15 units away
    /// gives 225 and is in range, one 25 away gives 625 and is not.
    /// </summary>
    private bool IsWithinRange(Vector3 localPlayerPos, Entity unit)
    {
        return (unit.transform.position - localPlayerPos).sqrMagnitude < 20f * 20;
    }

    private void UpdateCurrentUnits()
    {
        // Limits the danger client event to one per frame, for the first hostile-range unit met in
        // the loop.
        bool playedInRangeSound = false;
        Vector3 plaForward = Vector3.zero;
        Vector3 localPlayerPos = Vector3.zero;
        // Without a local player both vectors stay zero, which disables the aiming check below;
        // GetUnits then returns an empty list, so the remove phase drops every widget.
        if (UnitScript.localPlayerUnit != null)
        {
            plaForward = UnitScript.localPlayerUnit.transform.up;
            localPlayerPos = UnitScript.localPlayerUnit.transform.position;
        }

        IList<UnitScript> units = GetUnits();
        using (AnomalyScript.Detector.Block("Add"))
        {
            // Records every listed unit so the remove phase can test membership in constant time.
            tempEntitySet.Clear();
            for (int index = 0; index < units.Count; index++)
            {
                UnitScript unit = units[index];
                tempEntitySet.Add(unit);
                if (!spawnedUnits.ContainsKey(unit) && IsWithinRange(localPlayerPos, unit))
                {
                    AddUnit(unit);
                }
            }
        }

        using (AnomalyScript.Detector.Block("Remove"))
        {
            // Removal is collected first and applied afterwards because RemoveUnit edits
            // spawnedUnits, which is being enumerated here.
            tempRemoveUnits.Clear();
            foreach (var kvp in spawnedUnits)
            {
                Entity unit = kvp.Key;
                if (!tempEntitySet.Contains(unit))
                {
                    tempRemoveUnits.Add(kvp);
                    continue;
                }

                if (!IsWithinRange(localPlayerPos, unit))
                {
                    tempRemoveUnits.Add(kvp);
                    continue;
                }

                // A widget whose transform reference is gone is dropped, and its unit can be
                // re-added on a later frame.
                if (kvp.Value.transform == null) {
                    tempRemoveUnits.Add(kvp);
                    continue;
                }
            }

            for (int index = 0; index < tempRemoveUnits.Count; index++)
            {
                var kvp = tempRemoveUnits[index];
                RemoveUnit(kvp.Key);
            }
        }


        // myLevel stays 0 when there is no local record or current plane record, which makes every
        // positive-level unit look higher than the player in the hostile-range test.
        PlayerRecord local = GameClient.Instance.GetLocalPlayerRecord();
        int myLevel = 0;

        if (local?.currentPlaneRecord != null)
            myLevel = local.currentPlaneRecord.level;

        using (AnomalyScript.Detector.Block("UpdatePositions"))
        {
            Camera worldCamera = Camera.main;
            // The camera above UIParent converts viewport points into UI space; without it the
            // whole refresh phase ends for this frame.
            Camera uiCamera = UIParent.GetComponentInParent<Camera>();

            // in the race scenario some affected indicators are deleted prior to this lateUpdate call.
            if (uiCamera == null)
            {
                return;
            }

            bool doesShowUnitNames = GameClient.Instance.Preferences.DoesShowUnitNames;
            bool doesShowRankBadgesOnPlanes = SBConfig.Instance.GetGlobalConfig().IsShowRankBadgesOnPlanes();

            foreach (KeyValuePair<Entity, UnitStats> kvp in spawnedUnits)
            {
                Entity entity = kvp.Key;
                UnitStats stats = kvp.Value;

                Transform ct = entity.transform;

                // Entries that are not UnitScript are skipped entirely, so their widget keeps its
                // last position.
                UnitScript unit = entity as UnitScript;
                if (unit == null)
                {
                    continue;
                }

                Vector3 worldPos = ct.position;
                // World position goes through the main camera to viewport coordinates, then
                // through the UI camera back to world coordinates in UI space, so the widget sits
                // over the unit on screen.
                Vector3 screenPos = worldCamera.WorldToViewportPoint(worldPos);
                Vector3 uiWorldPos = uiCamera.ViewportToWorldPoint(screenPos);


                stats.transform.position = uiWorldPos.SetZ(0);

                // The local player's widget always refreshes meters, steam and ammo, and its label
                // follows only the show-unit-names preference.
                if (stats.isSelf)
                {
                    updateHealthMeter(stats);
                    updateSteamAndAmmo(stats);
                    stats.SetNameOfPlayerOrUnit(unit);
                    using (AnomalyScript.Detector.Block("Badges"))
                    {
                        if (local != null)
                        {
                            // Pilot level is refreshed from the local record when it exists;
                            // otherwise the previous value is kept.
                            stats.pilotLevel = local.pilotLevel;
                        }

                        // Passing 0 when rank badges are disabled makes SetBadgeRank switch to the
                        // level-0 badge set once, then skip on later frames.
                        stats.SetBadgeRank(doesShowRankBadgesOnPlanes ? stats.pilotLevel : 0);
                    }


                    if (!doesShowUnitNames)
                    {
                        stats.HideName();
                    }
                    else
                    {
                        stats.ShowName();
                    }
                }
                else
                {
                    updateHealthMeter(stats);
                    if (UnityEngine.Application.isEditor)
                    {
                        // in a built game, the has already been set. Shape of the bar doesn't change
                        SetShapeOfHealthBar(stats);
                    }
                    if (!doesShowUnitNames)
                    {
                        stats.HideName();
                        continue;
                    }

                    // Remote pilot level is copied only when player data with a pilot exists;
                    // otherwise the last stored level stays.
                    RemotePlayerData rpd = GameClient.Instance.GetPlayerData(unit);
                    if (rpd != null && rpd.pilot != null)
                    {
                        stats.pilotLevel = rpd.pilot.level;
                    }

                    {
                        stats.SetBadgeRank(doesShowRankBadgesOnPlanes ? stats.pilotLevel : 0);
                        // Pushes the meter, label and icon to zHeight on every frame, so values
                        // set by the prefab or by SetShapeOfHealthBar are overridden on that axis.
                        stats.health.transform.localPosition = stats.health.transform.localPosition.SetZ(stats.zHeight);
                        if (stats.multiText.gameObject != null)
                        {
                            stats.multiText.transform.localPosition = stats.multiText.transform.localPosition.SetZ(stats.zHeight);
                        }

                        if (stats.elementSpriteRenderer != null)
                        {
                            stats.elementSpriteRenderer.transform.localPosition = stats.elementSpriteRenderer.transform.localPosition.SetZ(stats.zHeight);
                        }
                        else if (stats.elementImage != null)
                        {
                            stats.elementImage.transform.localPosition = stats.elementImage.transform.localPosition.SetZ(stats.zHeight);
                        }

                        // Player-team names stay visible outside boss fights; during a boss fight
                        // they show only with the usernames preference or when the owner is on the
                        // friend list.
                        if (unit.team == Team.playerTeam)
                        {
                            bool doShowName = !SteambirdsAudioMixer.bossFight
                                              || GameClient.Instance.Preferences.UsernamesInBossBattles
                                              || (rpd != null && GameClient.Instance.friendList.IsFriendByAccountId(rpd.accountId));
                            if (doShowName)
                            {
                                stats.SetNameOfPlayerOrUnit(unit);
                                stats.ShowNameNow();
                            }
                            else
                            {
                                stats.HideName();
                            }
                        }
                        else
                        {
                            // Fills the label with the unit name when it is empty and differs from
                            // the template's name, which covers widgets cleared in AddUnit.
                            if (unit != null && string.IsNullOrEmpty(stats.nameStr) && stats.nameStr != TextMachine.GetUnitName(unit.templateName)) {
                                stats.SetNameOfUnit(unit);
                            }
                            UnitConfig unitConfigToRenderOn = stats.unitScript.unitConfig;
                            bool doesShowStats = canShowUnitStats(stats);
                            // When the config's show-name rule equals its show-stats rule the
                            // stats result is reused; otherwise the name rule is evaluated on its
                            // own.
                            bool doesShowName = unitConfigToRenderOn.showName == unitConfigToRenderOn.showStats
                                ? doesShowStats
                                : canShowUnitStats(stats, unitConfigToRenderOn.ShowName);
                            // With neither stats nor name allowed, the label hides and the widget
                            // is forced to the safe animation before moving on.
                            if (!doesShowStats && !doesShowName) {
                                stats.HideName();
                                stats.SetAnimationState("safe");
                                continue;
                            }

                            // Besides its result, this call refreshes the health fullness; a
                            // visible meter here means the unit is damaged, which counts as reason
                            // to show the name.
                            bool isAimedAt = isHealthMeterShown(stats);
                            // True when the direction to the unit lies within 20 degrees of the
                            // local player's up vector; a zero forward vector (no local player)
                            // makes it false.
                            bool playerIsAimingAt = plaForward.sqrMagnitude > 0 && Vector3.Angle(plaForward, entity.transform.position-localPlayerPos) < 20;

                            var plane = unit;
                            int planeLevel = 0;
                            if (plane != null && plane.unitConfig != null)
                            {
                                planeLevel = PlayerRecord.PlayerPlaneLevelByTier(plane.unitConfig.cappedTier);
                            }

                            // Example: with a warning gap of 3 and myLevel 5, a unit at plane
                            // level 8 gives 8 - 5 = 3 and counts as hostile, one at level 7 does
                            // not.
                            bool isHostileRange = planeLevel - myLevel >= SBConfig.Instance.GetGlobalConfig().levelGapForWarning;
                            if (GameClient.Instance != null && !playedInRangeSound)
                            {
                                if (isHostileRange)
                                {
                                    playedInRangeSound = true;
                                    GameClient.Instance.TriggerClientEvent("danger", entity.transform.position, entity.shortId);
                                }
                            }

                            if (doesShowName)
                            {
                                if (isAimedAt || isHostileRange || playerIsAimingAt)
                                {
                                    stats.ShowName();
                                }
                                else
                                {
                                    stats.HideName();
                                }
                            }
                            else
                            {
                                stats.HideName();
                            }

                            // The danger event above has already fired when applicable; the config
                            // flag only suppresses the danger animation.
                            isHostileRange &= !unitConfigToRenderOn.noDangerIcon;
                            
                            // The danger state also needs a non-empty label, so unnamed hostile
                            // units keep the safe state.
                            stats.SetAnimationState(isHostileRange && !string.IsNullOrEmpty(stats.nameStr) ? "danger" : "safe");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Visibility is recalculated each frame; a widget without a health meter is left alone.
    /// </summary>
    private void updateHealthMeter(UnitStats stats)
    {
        if (stats.health == null)
            return;

        stats.health.SetVisible(isHealthMeterShown(stats));
    }

    /// <summary>
    /// Returns false when stats display is not allowed. Otherwise it writes the current health into
    /// the meter as a side effect, then hides it for other units at 0.999 or more, so only damaged
    /// units, and always the local player, show the bar.
    /// </summary>
    private bool isHealthMeterShown(UnitStats stats)
    {
        if (!isHealthMeterVisible(stats))
        {
            return false;
        }

        float health = stats.unitScript.getHealth();
        stats.health.SetFullness(health);

        if (health >= 0.999f && !stats.isSelf)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Evaluates the rule against the widget's unit and its current label text.
    /// </summary>
    private static bool canShowUnitStats(UnitStats stats, ShowStatsEnum? rule = null, bool ignoreName = false) {
        return canShowUnitStats(stats.unitScript, stats.nameStr, rule, ignoreName);
    }

    /// <summary>
    /// Order of checks: a spawning unit never shows stats; the rule defaults to the unit config's
    /// showStats; an explicit non-auto rule returns true only for always; player-team units then
    /// pass; others must be visible on radar, named unless ignoreName or the global unnamed-health
    /// setting applies, and have maxHitPoints at or above the global health threshold.
    /// </summary>
    public static bool canShowUnitStats(UnitScript unitScript, string nameStr, ShowStatsEnum? rule = null, bool ignoreName = false)
    {
        if (unitScript.IsSpawning)
            return false;

        rule = rule ?? unitScript.unitConfig.showStats;

        // always/never aren't allowed to have additional constraints
        if (rule != ShowStatsEnum.auto) {
            return rule == ShowStatsEnum.always;
        }

        if (unitScript.team == Team.playerTeam)
        {
            return true;
        }

        if (!unitScript.isVisibleInRadar())
            return false;

        if (!ignoreName && !SBConfig.Instance.GetGlobalConfig().doesShowUnnamedUnitHealth)
        {
            if (string.IsNullOrEmpty(nameStr))
            {
                return false;
            }
        }
        if (unitScript.unitConfig.maxHitPoints < SBConfig.Instance.GetGlobalConfig().healthUIThreshold) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Units with no script, or with more than 9,999,999 max hit points, never show a health meter
    /// regardless of the display rules.
    /// </summary>
    private bool isHealthMeterVisible(UnitStats stats)
    {
        if (stats.unitScript == null)
        {
            return false;
        }

        if (stats.unitScript.maxHitPoints > 9999999f) {
            return false;
        }

        return canShowUnitStats(stats);
    }

    /// <summary>
    /// Shows an icon for the effect damage taken this frame. The flag is cleared here so each hit
    /// is shown once, and susceptibility within 0.01 of 1 shows nothing.
    /// </summary>
    private void updateElementStatus(UnitStats stats)
    {
        if (stats.elementSpriteRenderer == null && stats.elementImage == null)
            return;

        if (stats.unitScript.tookEffectDamageThisFrame == EffectType.None)
            return;

        EffectType type = stats.unitScript.tookEffectDamageThisFrame;
        stats.unitScript.tookEffectDamageThisFrame = EffectType.None;

        float elementSusceptibility = stats.unitScript.GetElementSusceptibility(type);
        if (Mathf.Abs(elementSusceptibility - 1) < 0.01f)
            return;

        // Thresholds run from the top category down: 2.0 keeps the default first key, 1.5 falls
        // below 1.9 and becomes Weak, 0.5 falls below 1 and becomes Resist, 0.2 falls below 0.24
        // and becomes Armor.
        ElementCategory key = ElementCategory.Weakness;
        if (elementSusceptibility < 1.9f)
        {
            key = ElementCategory.Weak;
        }
        if (elementSusceptibility < 1f)
        {
            key = ElementCategory.Resist;
        }
        if (elementSusceptibility < 0.24f)
        {
            key = ElementCategory.Armor;
        }

        var tup = Tup.Create(type, key);
        Sprite sprite = elementalSprites.GetDefault(tup, null);
        if (sprite == null)
            return;

        // The icon jumps to opaque white, then fades to transparent over 0.3 seconds after a
        // 1-second delay; killing the earlier tween first lets a new hit restart the timing.
        if (stats.elementSpriteRenderer != null)
        {
            stats.elementSpriteRenderer.sprite = sprite;
            stats.elementSpriteRenderer.color = Color.white;
            DOTween.Kill(stats.elementSpriteRenderer);
            stats.elementSpriteRenderer.DOFade(0, 0.3f).SetId(stats.elementSpriteRenderer).SetDelay(1);
        }
        else if (stats.elementImage != null)
        {
            stats.elementImage.sprite = sprite;
            stats.elementImage.color = Color.white;
            DOTween.Kill(stats.elementImage);
            stats.elementImage.DOFade(0, 0.3f).SetId(stats.elementImage).SetDelay(1);
        }
    }

    /// <summary>
    /// Runs only for widgets that have steam, ammo and out-of-steam parts, which AddUnit finds on
    /// the spawned prefab.
    /// </summary>
    private void updateSteamAndAmmo(UnitStats stats)
    {
        if (stats.steam == null || stats.ammo == null || stats.outOfSteamSpriteRenderer == null)
        {
            return;
        }

        stats.steam.SetVisible(true);
        stats.steam.SetFullness(stats.unitScript.getEnergy());

        // Plays the out-of-steam feedback once per event and clears the unit's flag afterwards.
        // Completing earlier tweens first restores any colors a previous flash changed before the
        // originals are read.
        if (stats.unitScript.ranOutOfSteamThisFrame)
        {
            DOTween.Kill(stats, true);
            Audio.PlaySoundAndForget("Out of steam");

            Color backingOriginalColor = stats.steam.BackColor;
            Color meterOriginalColor = stats.steam.FrontColor;
            Color white = Color.white;
            stats.steam.BackColor = white;
            stats.steam.FrontColor = white;
            Sequence seq = DOTween.Sequence();
            // Doubles the meter width over 0.15 seconds, then the completion callback restores the
            // original back and front colors.
            seq.Append(DOTween.To(() => stats.steam.Width, (w) => stats.steam.Width = w, 2 * stats.steam.Width, 0.15f))
                .SetId(stats)
                .SetEase(Ease.OutBack)
                .OnComplete(() => { stats.steam.BackColor = backingOriginalColor; stats.steam.FrontColor = meterOriginalColor; });

            // The target width is read now, while the sequence is built and before any width
            // change, so this step returns the meter to its original width.
            seq.Append(DOTween.To(() => stats.steam.Width, (w) => stats.steam.Width = w, stats.steam.Width, 0.15f))
                .SetId(stats)
                .SetEase(Ease.OutQuint);

            stats.steam.transform.DOPunchScale(new Vector3(0.2f, 0, 0), 0.2f, 2).SetId(stats);

            // The out-of-steam icon fades in over 0.15 seconds from the start of the sequence,
            // pulses, holds for 0.5 seconds after the appended steps, then fades to clear over 0.5
            // seconds.
            seq
                .Append(stats.outOfSteamSpriteRenderer.transform.DOPunchScale(new Vector3(0.1f, 0.1f, 0.1f), 0.3f, 2))
                .SetId(stats)
                .Insert(0, stats.outOfSteamSpriteRenderer.DOColor(Color.white, 0.15f))
                .AppendInterval(0.5f)
                .Append(stats.outOfSteamSpriteRenderer.DOColor(Color.clear, 0.5f));
            stats.unitScript.ranOutOfSteamThisFrame = false;
        }

        // The cast assumes the widget follows a PlayerScript, which holds for the self path that
        // calls this method.
        var info = ((PlayerScript)stats.unitScript).getFirstMountStatus();

        UpdateAmmoMeter(info.Item1, info.Item2, info.Item3, info.Item4, info.Item5, info.Item6, info.Item7, stats);
    }

    private void UpdateAmmoMeter(bool isPresent, float ammoPct, float reloadPct, float cooldown, bool didJustReload, bool canReload, GunMountSFXConfig sfxConfig, UnitStats stats)
    {
        if (didJustReload)
        {
            string reloadedSample = SBConfig.Instance.GetSoundsConfig().FindReloadedSample(sfxConfig);
            if (reloadedSample != null)
            {
                Audio.PlaySoundAndForget(reloadedSample);
            }
        }

        // The ammo meter and reload indicator appear only while a cooldown is running and a mount
        // is present.
        bool isMeterShown = cooldown > 0;


        IStatMeter ammoMeter = stats.ammo;
        if (isPresent && isMeterShown)
        {
            ammoMeter.transform.gameObject.SetActive(true);
            ammoMeter.SetFullness(ammoPct);
        }
        else
        {
            ammoMeter.transform.gameObject.SetActive(false);
        }


        // The indicator is hidden by scaling it to zero; the x check avoids rewriting the scale on
        // every frame once it is hidden.
        if (!isMeterShown || !isPresent || !canReload || ammoPct >= 1)
        {
            if (stats.reloadTrf.localScale.x > 0)
            {
                stats.reloadTrf.localScale = Vector3.zero;
            }
        }
        else
        {
            Camera main = Camera.main;

            // Places the indicator 1.5 units past the unit along the camera ray through it and
            // turns it to match the camera's rotation.
            Vector3 unitPos = stats.unitScript.transform.position;
            Vector3 unitVpPos = main.WorldToViewportPoint(unitPos);
            Ray ray = main.ViewportPointToRay(unitVpPos);

            stats.reloadTrf.position = unitPos + ray.direction * 1.5f;
            stats.reloadTrf.rotation = main.transform.rotation;

            float scale = 1 - reloadPct;

            string isChargingSample = SBConfig.Instance.GetSoundsConfig().FindReloadIsChargingSample(sfxConfig);
            if (isChargingSample != null)
            {
                float sampleLen = Audio.GetSampleLength(isChargingSample);
                // Example: a 2-second cooldown with a 0.5-second charging sample gives (2 - 0.5) /
                // 2 = 0.75. The previous scale is recovered as the ratio to the prefab's scale,
                // and the sample plays once, when the scale moves from below 0.75 to above it.
                float threshold = Mathf.Clamp01((cooldown - sampleLen) / cooldown);

                float oldScale = stats.reloadTrf.localScale.magnitude / selfReloadPrefab.localScale.magnitude;
                if (scale > threshold && oldScale < threshold)
                {
                    Audio.PlaySoundAndForget(isChargingSample);
                }
            }

            stats.reloadTrf.localScale = selfReloadPrefab.localScale * scale;
        }
    }

    /// <summary>
    /// Spawns a widget from the UI pool under UIParent, resets its transform, finds its named parts
    /// and fills a pooled UnitStats, then registers it in spawnedUnits.
    /// </summary>
    private void AddUnit(Entity unit)
    {
        bool isSelf = false;

        Transform prefab = otherStatsPrefab;
        if (unit.team != Team.playerTeam)
        {
            prefab = enemyStatsPrefab;
        }
        else if (unit.gameObject == UnitScript.localPlayerUnit)
        {
            prefab = selfStatsPrefab;
            isSelf = true;
        }

        // The scale and position are set again after spawning because a reused pooled instance may
        // carry values from its previous use.
        Transform trf = pool.Spawn(prefab, Vector3.zero, Quaternion.identity, UIParent);
        trf.localScale = prefab.localScale;
        trf.localPosition = Vector3.zero;
        trf.rotation = Quaternion.identity;
        UnitStats stats = poolUnitStats.Get();

        var ammoMeter = trf.FindDescendant("ammoMeter");
        if (ammoMeter != null)
            stats.ammo = ammoMeter.GetComponent<IStatMeter>();

        var steamMeter = trf.FindDescendant("steamMeter");
        if (steamMeter != null)
            stats.steam = steamMeter.GetComponent<IStatMeter>();

        var outOfSteam = trf.FindDescendant("outOfSteam");
        if (outOfSteam != null)
            stats.outOfSteamSpriteRenderer = outOfSteam.GetComponent<SpriteRenderer>();

        var healthMeter = trf.FindDescendant("healthMeter");
        if (healthMeter != null)
            stats.health = healthMeter.GetComponent<IStatMeter>();

        var unitLabel = trf.FindDescendant("unitLabel");
        if (unitLabel != null) {
            stats.nameTrf = unitLabel;
            stats.multiText.transform = unitLabel;
        }

        // SetAnimationState here relies on the animator; Reset below then sets animationState back
        // to null, so the next state request always counts as a change.
        stats.animator = trf.GetComponent<Animator>();
        stats.SetAnimationState("safe");

        var badges = trf.FindDescendant("badges");
        if (badges != null)
            stats.badges = badges.GetComponent<UIBadges>();

        // The element icon may be a SpriteRenderer or a UI Image; both start transparent so
        // nothing shows until an element hit.
        var elementStatus = trf.FindDescendant("elementStatus");
        if (elementStatus != null)
        {
            stats.elementSpriteRenderer = elementStatus.GetComponent<SpriteRenderer>();
            if (stats.elementSpriteRenderer != null)
                stats.elementSpriteRenderer.color = clearWhite;
            stats.elementImage = elementStatus.GetComponent<Image>();
            if (stats.elementImage != null)
                stats.elementImage.color = clearWhite;
        }

        // Reset runs after the parts are found so it can clear the label color; it sets zHeight to
        // -1, which is why the value 5 is assigned afterwards.
        stats.Reset();
        stats.transform = trf;
        stats.unitScript = unit as UnitScript;

        stats.isSelf = isSelf;

        stats.zHeight = 5;

        if (isSelf)
        {
            // Only the local player's widget gets a reload indicator, spawned in world space and
            // despawned by RemoveUnit.
            stats.reloadTrf = pool.Spawn(selfReloadPrefab, Vector3.zero, Quaternion.identity, WorldParent);
        }

        if (!isSelf)
        {
            SetShapeOfHealthBar(stats);

            // The name check ignores the label text because no name has been set yet at this
            // point.
            if (canShowUnitStats(stats, stats.unitScript.unitConfig.ShowName, true))
            {
                if (stats.elementSpriteRenderer != null)
                {
                    // Positions the element icon 0.7 units above the label.
                    stats.elementSpriteRenderer.transform.localPosition = stats.nameTrf.localPosition + new Vector3(0, .7f, 0);
                }

                stats.SetNameOfUnit(stats.unitScript);
                // Player-team labels appear at once; other units' labels stay transparent until
                // ShowName fades them in.
                if (stats.unitScript.team == Team.playerTeam)
                {
                    stats.ShowNameNow();
                }
            }
            else
            {
                stats.ClearName();
            }

            stats.health.Setup();
        }

        if (isSelf)
        {
            if (stats.steam != null)
                stats.steam.SetVisible(false);
            if (stats.ammo != null)
                stats.ammo.SetVisible(false);
            stats.SetNameOfUnit(stats.unitScript);
            stats.ShowNameNow();
        }

        spawnedUnits.Add(unit, stats);
    }

    /// <summary>
    /// Sizes the health bar either from explicit config values or from the unit's hit points. The
    /// factors stay 1 for most meters and switch to fixed pixel scales for straight meters.
    /// </summary>
    private void SetShapeOfHealthBar(UnitStats stats)
    {
        float factor = 1f; // square
        float legsFactor = 1f; // square
        if (stats.health is StraightStatMeter)
        {
            // react - constants need to be changed when the sprite sheet is changed
            factor = 138.2f;
            legsFactor = 122.4f;
        }

        UnitConfig unitConfig = stats.unitScript.unitConfig;
        // Explicit sizing needs thickness, length and y position all set; any missing value falls
        // through to the hit-point formula.
        if (unitConfig.healthBar.thickness != null && unitConfig.healthBar.length != null && unitConfig.healthBar.position_y != null) {
            if (stats.health != null) {
                stats.health.Width = factor * unitConfig.healthBar.thickness.Value;
                if (stats.health is CircleStatMeter) {
                    // Curvature is clamped to 0–1 and turned into a half arc in radians; without a
                    // curvature the half arc is 1. Example: curvature 0.5 gives 1.5708, and a
                    // length of 2 gives a radius of 4 / (1.5708 * 2 * PI), about 0.405.
                    float halfArcSize = unitConfig.healthBar.curvature != null ? Mathf.Clamp(unitConfig.healthBar.curvature.Value, 0f, 1f) * Mathf.PI : 1f;
                    stats.health.HalfArcSize = halfArcSize;
                    stats.health.Radius = Mathf.Abs(2f * unitConfig.healthBar.length.Value / (halfArcSize * Mathf.PI * 2f));
                    // The circle's center is lifted by its radius plus the configured offset, so
                    // the arc sits at the configured height.
                    stats.health.transform.localPosition = new Vector3(0f, Mathf.Abs(stats.health.Radius) + unitConfig.healthBar.position_y.Value, 0f);
                } else {
                    stats.health.transform.localPosition = new Vector3(0f, unitConfig.healthBar.position_y.Value, 0f);
                }
            }
        } else {
            if (stats.health != null) {
                // Size grows with roughly the cube root of max hit points: 1000 gives about 9.98,
                // so width becomes factor * 0.15, length legsFactor * 0.90 and circle radius about
                // 0.70.
                float size = Mathf.Pow(stats.unitScript.maxHitPoints, 0.333f);
                if (!isHealthMeterVisible(stats)) {
                    // don't make it super tiny when its not shown
                    size = 1f;
                }

                Vector3 position = new Vector3(0f, .4f + 0.03f * size, 0f);
                stats.health.HalfArcSize = 1f;
                stats.health.Width = factor * (0.1f + 0.005f * size);
                stats.health.Length = legsFactor * (0.8f + 0.01f * size);
                if (stats.health is CircleStatMeter) {
                    stats.health.Radius = 0.4f + 0.03f * size;
                    stats.health.transform.localPosition = Vector3.zero;
                } else {
                    stats.health.transform.localPosition = position;
                }
            }
        }
    }

    /// <summary>
    /// Does nothing for units not in spawnedUnits. Completing the widget's tweens first restores
    /// colors and widths changed by running effects before the objects return to their pools.
    /// </summary>
    private void RemoveUnit(Entity unit)
    {
        if (spawnedUnits.ContainsKey(unit))
        {
            UnitStats stats = spawnedUnits[unit];
            DOTween.Kill(stats, true);

            {
                // The scale is restored before despawning because the reload path and tweens may
                // have changed it.
                stats.transform.localScale = Vector3.one;
                pool.Despawn(stats.transform);
                stats.transform = null;
                spawnedUnits.Remove(unit);
                if (stats.reloadTrf != null) {
                    pool.Despawn(stats.reloadTrf);
                    stats.reloadTrf = null;
                }
            }

            stats.SetNull();
            poolUnitStats.Put(stats);
        }
    }

    /// <summary>
    /// Returns the shared tempUnits list, rebuilt on every call, so callers must finish with it
    /// before calling again. It is empty when there is no local player.
    /// </summary>
    public IList<UnitScript> GetUnits()
    {
        tempUnits.Clear();
        if (UnitScript.localPlayerUnit == null)
            return tempUnits;
        if (!GameClient.Instance.IsServer)
        {
            // Pure clients list the entities known to the entity handler; on a server the list is
            // built from active AI units, the quest guidance target and the local player's unit.
            GameClient.Instance.EntHand.GetKnownActiveEntities(tempUnits);
        }
        else
        {
            GameServer server = GameServer.Instance;
            for (var i = 0; i < server.ActiveAIUnitCount; i++)
            {
                UnitScript unit = server.GetActiveAIUnitAtIndex(i);
                if (unit == null)
                    continue;
                tempUnits.Add(unit);
            }

            // if our guide is showing us a target, we need to include it
            if (SBConfig.Instance.GetGlobalConfig().questGuidanceEnabled) {
                UnitScript guideUnit = GameServer.Instance.GetQuestGuidanceTarget(GameClient.Instance.LocalPeer.Id) as UnitScript;
                if (guideUnit != null) {
                    tempUnits.Add(guideUnit);
                }
            }

            // The local player's unit is added explicitly so its own widget stays listed on a
            // server.
            UnitScript local = UnitScript.localPlayerUnitScript;
            if (local != null)
            {
                tempUnits.Add(local);
            }
        }

        return tempUnits;
    }
}
