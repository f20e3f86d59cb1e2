/*
 * Gathers multiplicative, additive and post-additive modifiers for one stat from upgrades,
 * equipment, other providers and a plane class config, then folds each list into one number
 * through Utils in EvaluateStat. Lists only grow across Resolve calls until Clear is called, so
 * one instance holds the total for one stat from every source resolved into it. Upgrades share one
 * stack budget, spent on multipliers first, then additive, then post-additive modifiers, while
 * providers and the plane config add their modifiers uncapped. Permanent item actions on the plane
 * config fold each matching item's stat mods into at most one entry per list.
 */
using System.Collections.Generic;
using static AnomalyScript;
using VeldeNia.Common;
using UnityEngine;

public class GameStatModifiers
{
    /// <summary>
    /// The list references are readonly but their contents are mutable; every Resolve method
    /// appends to them.
    /// </summary>
    public readonly List<MultiplicativeStatMod> Multipliers = new List<MultiplicativeStatMod>();
    public readonly List<AdditiveStatMod> Addifiers = new List<AdditiveStatMod>();
    public readonly List<AdditiveStatMod> PostAddifiers = new List<AdditiveStatMod>();

    public void Clear()
    {
        Multipliers.Clear();
        Addifiers.Clear();
        PostAddifiers.Clear();
    }

    /// <summary>
    /// Counts list entries, not stacks: one merged modifier of several stacks counts once.
    /// </summary>
    public int Count => Multipliers.Count + Addifiers.Count + PostAddifiers.Count;

    public float CombinedMultipliers => Utils.CombineMultiplicativeStats(Multipliers);
    public float CombinedAddifiers => Utils.CombineAdditiveStats(Addifiers);
    public float CombinedPostAddifiers => Utils.CombineAdditiveStats(PostAddifiers);

    /// <summary>
    /// Each list is reduced on its own and the three results go to Utils.EvaluateStatsEquation
    /// together with the base value.
    /// </summary>
    public float EvaluateStat(float baseStat)
    {
        return Utils.EvaluateStatsEquation(baseStat, CombinedMultipliers, CombinedAddifiers, CombinedPostAddifiers);
    }

    /// <summary>
    /// Returns how many stacks of upgradeCap were used. Upgrades are enumerated four times, so the
    /// sequence must yield the same items each pass.
    /// </summary>
    public int ResolveUpgradesForStat(string statID,
        IEnumerable<IStatModifierProvider> upgrades,
        int upgradeCap,
        int planeLevel,
        int pilotLevel,
        int nearbyPlayers)
    {
        foreach (var upgrade in upgrades)
        {
            // Levels are set on every upgrade before any modifier is read, so the getters in the
            // later loops see the current levels.
            upgrade.SetStatModLevels(planeLevel, pilotLevel, nearbyPlayers);
        }
        // Example: cap 5, a multiplier of 3 stacks fits unchanged (5 > 3) and leaves 2; an
        // additive of 4 stacks is rescaled to 2 stacks and leaves 0, so the post-additive loop
        // stops at once and 5 is returned.
        var remainingCap = upgradeCap;
        foreach (var u in upgrades)
        {
            // Once the budget is spent, this and each later loop stop at their first step.
            if (remainingCap <= 0)
            {
                break;
            }

            var mult = u.GetMultiplicativeStatModifier(statID);
            if (!mult.IsZero)
            {
                MultiplicativeStatMod modToApply = mult.EnsureCountCapAndRecalc(remainingCap);

                Multipliers.Add(modToApply);
                remainingCap -= modToApply.Count;
            }
        }
        foreach (var u in upgrades)
        {
            if (remainingCap <= 0)
            {
                break;
            }

            var add = u.GetAdditiveStatModifier(statID);
            if (!add.IsZero)
            {
                AdditiveStatMod modToApply = add.EnsureCountCapAndRecalc(remainingCap);

                Addifiers.Add(modToApply);
                remainingCap -= modToApply.Count;
            }
        }
        foreach (var u in upgrades)
        {
            if (remainingCap <= 0)
            {
                break;
            }

            var add = u.GetPostAdditiveStatModifier(statID);
            if (!add.IsZero)
            {
                AdditiveStatMod modToApply = add.EnsureCountCapAndRecalc(remainingCap);

                PostAddifiers.Add(modToApply);
                remainingCap -= modToApply.Count;
            }
        }
        // A zero or negative cap makes every loop break at once, returning 0.
        return upgradeCap - remainingCap;
    }

    /// <summary>
    /// Each item goes through ResolveProviderForStat, so equipment has no stack cap, unlike
    /// upgrades.
    /// </summary>
    public void ResolveEquipmentForStat(string statID,
        IEnumerable<InventoryItem> equipment,
        int planeLevel,
        int pilotLevel,
        int nearbyPlayers)
    {
        foreach (var e in equipment)
        {
            ResolveProviderForStat(statID, e, planeLevel, pilotLevel, nearbyPlayers);
        }
    }

    public void ResolveProviderForStat(string statID,
        IStatModifierProvider provider,
        int planeLevel,
        int pilotLevel,
        int nearbyPlayers)
    {
        // Levels are set before the getters are called so the returned modifiers reflect this
        // context.
        provider.SetStatModLevels(planeLevel, pilotLevel, nearbyPlayers);

        var mult = provider.GetMultiplicativeStatModifier(statID);
        if (!mult.IsZero)
        {
            // Modifiers are added as returned, with no stack capping.
            Multipliers.Add(mult);
            Jot.Msg("stats", statID, "provider Multiply:", mult, "from", provider);
        }
        var add = provider.GetAdditiveStatModifier(statID);
        if (!add.IsZero)
        {
            Addifiers.Add(add);
            Jot.Msg("stats", statID, "provider Add:", add, "from", provider);
        }
        var postAdd = provider.GetPostAdditiveStatModifier(statID);
        if (!postAdd.IsZero)
        {
            PostAddifiers.Add(postAdd);
            Jot.Msg("stats", statID, "provider PostAdd:", postAdd, "from", provider);
        }
    }

    public void ResolvePlaneForStat(string statID,
        PlayerClassConfig planeConfig,
        int contextLevel,
        PlayerClassConfig.GetLevelBySource levelBySource,
        UnitScript.States currentManeuverState)
    {
        // The config computes each modifier from contextLevel and the levelBySource delegate
        // passed through.
        var mult = planeConfig.GetMultiplicativeStatModifier(statID, contextLevel, levelBySource);
        if (!mult.IsZero)
        {
            Multipliers.Add(mult);
            Jot.Msg("stats", statID, "Class Multiply:", mult);
        }
        var add = planeConfig.GetAdditiveStatModifier(statID, contextLevel, levelBySource);
        if (!add.IsZero)
        {
            Addifiers.Add(add);
            Jot.Msg("stats", statID, "Class Add:", add);
        }
        var postAdd = planeConfig.GetPostAdditiveStatModifier(statID, contextLevel, levelBySource);
        if (!postAdd.IsZero)
        {
            PostAddifiers.Add(postAdd);
            Jot.Msg("stats", statID, "Class PostAdd:", postAdd);
        }

        // Runs after the class's own modifiers, so its entries follow them in each list.
        ResolvePermanentActionsBasedOnItems(statID, planeConfig, contextLevel, levelBySource, currentManeuverState);
    }

    private void ResolvePermanentActionsBasedOnItems(string statID,
        PlayerClassConfig planeConfig,
        int contextLevel,
        PlayerClassConfig.GetLevelBySource levelBySource,
        UnitScript.States currentManeuverState)
    {
        using (Detector.Block("ResolvePermanentActionsBasedOnItems"))
        {
            if (planeConfig.permanentActionsBasedOnItems != null)
            {
                // A null delegate makes both this level and every skill level below 0.
                var level = levelBySource == null ? 0 : levelBySource(0, StatMod.LevelingSource.Plane); //because they have no tier

                foreach (var actionListForSlot in planeConfig.permanentActionsBasedOnItems)
                {
                    foreach (var itemAction in actionListForSlot.Value)
                    {
                        // Items without stat mods are skipped before Matches is tested.
                        var item = SBConfig.Instance.GetItemConfig(itemAction.id);
                        if (item.statMods != null && item.statMods.Length > 0)
                        {
                            // An item counts only if its action matches the plane level, the item
                            // tier and the current maneuver state.
                            if (itemAction.Matches(level, item.tier, currentManeuverState))
                            {
                                // Start at the neutral values so only mods naming this stat change
                                // them; math kinds other than the three below are ignored.
                                var mult = 1.0f;
                                var add = 0.0f;
                                var postAdd = 0.0f;

                                //not levelling the item, but levelling by item tier and the levels fed in
                                foreach (var sm in item.statMods)
                                {
                                    if (sm.name != statID) continue;
                                    // Each stat mod is leveled by its own leveling source with
                                    // contextLevel, not by the item.
                                    var skillLevel = levelBySource == null ? 0 : levelBySource(contextLevel, sm.levelingSource);

                                    if (sm.math == StatModMath.Multiply)
                                    {
                                        // Multiply mods of one item combine by product: 1.1 and
                                        // 1.2 give one entry of 1.32.
                                        mult *= UnitScript.ComputeMultiplicativeSkillMod(sm.amount, skillLevel, sm.leveling);
                                    }
                                    else if (sm.math == StatModMath.Add)
                                    {
                                        add += UnitScript.ComputeAdditiveSkillMod(sm.amount, skillLevel, sm.leveling);
                                    }
                                    else if (sm.math == StatModMath.PostAdd)
                                    {
                                        postAdd += UnitScript.ComputeAdditiveSkillMod(sm.amount, skillLevel, sm.leveling);
                                    }
                                }
                                // Results still neutral add nothing, so an item whose add mods
                                // cancel, such as +2 and -2, leaves the lists unchanged.
                                if (mult != 1.0)
                                {
                                    Multipliers.Add(new MultiplicativeStatMod(mult));

                                    Jot.Msg("stats", statID, "Class Multiply PermanentItems:", mult);
                                }
                                if (add != 0.0)
                                {
                                    Addifiers.Add(new AdditiveStatMod(add));

                                    Jot.Msg("stats", statID, "Class Add PermanentItems:", add);
                                }
                                if (postAdd != 0.0)
                                {
                                    PostAddifiers.Add(new AdditiveStatMod(postAdd));

                                    Jot.Msg("stats", statID, "Class PostAdd PermanentItems:", postAdd);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
