using System;
using System.Linq;
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Caches nearby units, their squared 2D distances and ally/enemy flags, built lazily on first
/// query and expired every few ticks.
/// </summary>
public class ProximitySensor
{

    public struct UnitAndSqDistance
    {
        public readonly UnitReference Unit;
        public readonly float DistanceSq;

        public UnitAndSqDistance(UnitReference unit, float distanceSq)
        {
            this.Unit = unit;
            this.DistanceSq = distanceSq;
        }
    }

    /// <summary>
    /// Ticks a built list stays valid; queries in between reuse it, and distances may be up to this
    /// many ticks old.
    /// </summary>
    const int TICKS_BETWEEN_UPDATES = 5;

    public UnitScript UnitScript;
    private readonly Transform owner;
    private int ticksToNextUpdate;
    private bool hasPreparedNeighborList;
    private bool hasPreparedFamily;
    private bool atLeastOneEnemy;
    private IList<UnitScript> family;
    /// <summary>
    /// Indices into nearbyUnits ordered by distance; filled on first sorted query and emptied
    /// whenever the list is rebuilt.
    /// </summary>
    private readonly List<int> SortedEnemyIndexes = new List<int>(200);

    public const float DEFAULT_UNIT_SEARCH_CUTOFF = 16f;

    /// <summary>
    /// nearbyUnits, sqDistance, ally and enemy are parallel lists; the same index must always refer
    /// to the same unit.
    /// </summary>
    private List<UnitReference> nearbyUnits = new List<UnitReference>(100);
    private readonly List<float> sqDistance = new List<float>(100);
    private readonly List<bool> ally = new List<bool>(100);
    private readonly List<bool> enemy = new List<bool>(100);
    private readonly List<float> familySqDistance = new List<float>(50);

    public ProximitySensor(Transform thisOwner)
    {
        owner = thisOwner;
    }

    /// <summary>
    /// Returns the list of nearby allies (from the latest query) with
    /// distance cutoff informed by the search radius.
    /// </summary>
    /// <param name="range"></param>
    /// <returns>An enumerable list of allies within range</returns>
    public IEnumerable<UnitReference> AlliesWithinRange(float range)
    {
        if (!hasPreparedNeighborList)
        {
            PrepareNearbyUnitList();
        }

        var rangeSq = range*range;
        for (var unitIndex = 0; unitIndex < nearbyUnits.Count; unitIndex++)
        {
            if (ally[unitIndex])
            {
                var distanceSq = sqDistance[unitIndex];
                if (distanceSq < 0)
                {
                    // This unit wasn't considered nearby because it was
                    // self-referential, dead or otherwise out of spec
                    continue;
                }

                if (distanceSq <= rangeSq)
                {
                    yield return nearbyUnits[unitIndex];
                }
            }
        }
    }

    /// <summary>
    /// Returns the list of nearby allies and their squared distances (from the latest query) with
    /// distance cutoff informed by the search radius.
    /// </summary>
    /// <param name="range"></param>
    /// <returns>An enumerable list of allies within range</returns>
    public IEnumerable<UnitAndSqDistance> AlliesAndDistancesWithinRange(float range)
    {
        if (!hasPreparedNeighborList)
        {
            PrepareNearbyUnitList();
        }

        var rangeSq = range*range;
        for (var unitIndex = 0; unitIndex < nearbyUnits.Count; unitIndex++)
        {
            if (ally[unitIndex])
            {
                var distanceSq = sqDistance[unitIndex];
                if (distanceSq < 0)
                {
                    // This unit wasn't considered nearby because it was
                    // self-referential, dead or otherwise out of spec
                    continue;
                }

                if (distanceSq <= rangeSq)
                {
                    yield return new UnitAndSqDistance(nearbyUnits[unitIndex], distanceSq);
                }
            }
        }
    }

    public IEnumerable<UnitScript> FamilyWithinRange(float range)
    {
        if (!hasPreparedFamily)
        {
            // Family has no invalid-unit marking, so every member within range is yielded.
            PrepareSortedFamily();
        }

        var rangeSq = range*range;
        for (var unitIndex = 0; unitIndex < family.Count; unitIndex++)
        {
            if (familySqDistance[unitIndex] <= rangeSq)
            {
                yield return family[unitIndex];
            }
        }
    }

    /// <summary>
    /// Returns the list of nearby enemies (from the latest query) with
    /// distance cutoff informed by the search radius.
    /// </summary>
    /// <param name="range"></param>
    /// <returns>An enumerable list of enemies within range</returns>
    public IEnumerable<UnitReference> EnemiesWithinRange(float range)
    {
        if (!hasPreparedNeighborList)
        {
            PrepareNearbyUnitList();
        }

        var rangeSq = range*range;
        for (var unitIndex = 0; unitIndex < nearbyUnits.Count; unitIndex++)
        {
            if (enemy[unitIndex])
            {
                var distanceSq = sqDistance[unitIndex];
                if (distanceSq < 0)
                {
                    // This unit wasn't considered nearby because it was
                    // self-referential, dead or otherwise out of spec
                    continue;
                }

                if (distanceSq <= rangeSq)
                {
                    yield return nearbyUnits[unitIndex];
                }
            }
        }
    }

    public IEnumerable<UnitReference> SortedEnemiesWithinRange(float range)
    {
        if (!hasPreparedNeighborList)
        {
            PrepareNearbyUnitList();
        }

        // The sort uses the range of the first call after a rebuild; later calls return that
        // cached order whatever range they pass.
        if (SortedEnemyIndexes.Count == 0 && atLeastOneEnemy)
        {
            var rangeSq = range*range;
            for (var unitIndex = 0; unitIndex < nearbyUnits.Count; unitIndex++)
            {
                if (enemy[unitIndex])
                {
                    var distanceSq = sqDistance[unitIndex];
                    if (distanceSq >= 0 && distanceSq <= rangeSq)
                    {
                        // Insertion sort: equal distances go after existing entries, so ties keep
                        // scan order.
                        for (int curIndex = SortedEnemyIndexes.Count, ranking = 0; ranking <= curIndex; ranking++)
                        {

                            if (ranking == curIndex)
                            {
                                // Reached the end of the line, add it to the end
                                SortedEnemyIndexes.Add(unitIndex);
                                break;
                            }
                            else
                            {
                                var currentDistance = sqDistance[SortedEnemyIndexes[ranking]];
                                if (currentDistance > distanceSq)
                                {
                                    // Closer than this item, move it to overwrite this index
                                    // and cascade later items down
                                    SortedEnemyIndexes.Insert(ranking, unitIndex);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        foreach (var unitIndex in SortedEnemyIndexes)
        {
            yield return nearbyUnits[unitIndex];
        }
    }
    
    /// <summary>
    /// Throw away all info about proximity. To be invoked when you
    /// respawn, for example
    /// </summary>
    public void Clear()
    {
        hasPreparedNeighborList = false;
        hasPreparedFamily = false;
        nearbyUnits.Clear();
        sqDistance.Clear();
        ally.Clear();
        enemy.Clear();
        SortedEnemyIndexes.Clear();
        atLeastOneEnemy = false;
        family = null;
        familySqDistance.Clear();
    }

    /// <summary>
    /// Should be called each frame with the elapsed (delta) time
    /// since the last update. Only authoritative units will use
    /// this method.
    /// </summary>
    /// <param name="elapsed">Time step in frames</param>
    public void AuthoritiveUpdate(float elapsed)
    {
        using(AnomalyScript.Detector.Block("AuthoritiveUpdate")) {
            // The list is invalidated on the first call, then every TICKS_BETWEEN_UPDATES calls,
            // whatever the value of elapsed.
            if (ticksToNextUpdate <= 0)
            {
                ticksToNextUpdate = TICKS_BETWEEN_UPDATES;
                hasPreparedNeighborList = false;
                hasPreparedFamily = false;
            }
            ticksToNextUpdate--;
        }
    }

    [Obsolete("Use NearestUnit(allowedTypes) instead")]
    public UnitScript NearestAlly(float cutoff = DEFAULT_UNIT_SEARCH_CUTOFF)
    {
        return NearestAlly(null, cutoff);
    }

    /// <summary>
    /// Returns the nearest unit that is an ally (past the cache) within
    /// or without a certain hardcoded range.
    /// </summary>
    /// <returns>Nearest ally UnitScript, or null if none is in range.</returns>
    public UnitScript NearestAlly(string[] allowedTypes, float cutoff = DEFAULT_UNIT_SEARCH_CUTOFF)
    {
        var result = NearestUnit(allowedTypes, true, false, cutoff);
        // Falls back to the family list when no ally is found nearby.
        return ReferenceEquals(result, null) ? NearestFamilyMember(allowedTypes, cutoff) : result;
    }

    [Obsolete("Use NearestUnit(allowedTypes) instead")]
    public UnitScript NearestEnemy(float cutoff = DEFAULT_UNIT_SEARCH_CUTOFF)
    {
        return NearestEnemy(null, cutoff);
    }

    /// <summary>
    /// Returns the nearest unit that is an enemy (past the cache) within
    /// or without a certain hardcoded range.
    /// </summary>
    /// <returns>Nearest enemy UnitScript, or null if none is in range.</returns>
    public UnitScript NearestEnemy(string[] allowedTypes, float cutoff = DEFAULT_UNIT_SEARCH_CUTOFF)
    {
        return NearestUnit(allowedTypes, false, true, cutoff);
    }

    /// <summary>
    /// Returns the nearest unit that is of a certain type (or any type
    /// if you pass in null). 
    /// </summary>
    /// <param name="typeSpec">Type specification of templateName strings ("*" = ignore template preference)</param>
    /// <param name="cutoff"></param>
    /// <returns></returns>
    public UnitScript NearestUnit(string typeSpec, float cutoff = DEFAULT_UNIT_SEARCH_CUTOFF)
    {
        var allowedTypes = UnitController.GetUnitTypes(typeSpec);
        return NearestUnit(allowedTypes, false, false, cutoff);
    }

    private void PrepareNearbyUnitList()
    {
        using(AnomalyScript.Detector.SkipBlock("PrepareSortedUnitList")) {
        var thisPosition = owner.position;
        
        nearbyUnits.Clear();
        sqDistance.Clear();
        ally.Clear();
        enemy.Clear();
        SortedEnemyIndexes.Clear();
        atLeastOneEnemy = false;

        // The query always uses the full default cutoff; smaller cutoffs only filter this cached
        // list, which is why every cutoff is clamped to 16.
        GameServer.Instance.FindUnitsWithinBall(thisPosition, DEFAULT_UNIT_SEARCH_CUTOFF, ref nearbyUnits);

        foreach (var unit in nearbyUnits)
        {
            var unitRef = unit;
            // Invalid units keep their slot with distance -1 so the parallel lists stay aligned;
            // queries skip negative distances.
            var invalidUnit = unitRef == null || unitRef.IsFreezeDried || unitRef.Instance == UnitScript ||
                              !unitRef.Instance.unitConfig.isVisibleToAI;
            if (invalidUnit)
            {
                sqDistance.Add(-1);
                ally.Add(false);
                enemy.Add(false);
                continue;
            }

            var otherPosition = unit.Instance.transform.position;
            float dx = otherPosition.x - thisPosition.x;
            float dy = otherPosition.y - thisPosition.y;
            // Distance is measured in x and y only, so depth is ignored.
            sqDistance.Add(dx*dx + dy*dy);

            ally.Add(UnitScript.team.isAlly(unit.Instance.team));
            // Green-team units are never counted as enemies, even when isEnemy says otherwise.
            bool isEnemy = !ReferenceEquals(unit.Instance.team, Team.greenTeam) && UnitScript.team.isEnemy(unit.Instance.team);
            enemy.Add(isEnemy);
            atLeastOneEnemy |= isEnemy;
        }

        hasPreparedNeighborList = true;
        }
    }

    private void PrepareSortedFamily()
    {
        var thisPosition = owner.position;

        // Family distances include z, unlike neighbour distances.
        family = UnitScript.GetWholeFamily();

        familySqDistance.Clear();
        foreach (var unit in family)
        {
            var otherPosition = unit.transform.position;
            familySqDistance.Add((otherPosition - thisPosition).sqrMagnitude);
        }

        hasPreparedFamily = true;
    }

    private UnitScript NearestUnit(string[] allowedTypes, bool mustBeAlly, bool mustBeEnemy, float cutoff = DEFAULT_UNIT_SEARCH_CUTOFF)
    {
        using(AnomalyScript.Detector.SkipBlock("NearestUnit")) {
        if (!hasPreparedNeighborList)
        {
            PrepareNearbyUnitList();
        }

        // Clamped because nothing past the search ball was collected; a negative cutoff becomes 0
        // and allows only units at the same spot.
        cutoff = Mathf.Clamp(cutoff, 0, DEFAULT_UNIT_SEARCH_CUTOFF);

	    // "matriarch" in typespec: return the root of our object family
        if (allowedTypes != null && Array.IndexOf(allowedTypes, "matriarch") >= 0)
        {
            // child units can't be the closest unit, even if it's directly attached
            UnitScript root = UnitScript.GetRootAncestor();
            if (root != null)
            {
                return root;
            }
        }
	    // "parent" in typespec: return the nearest parent (or zero)
        else if (allowedTypes != null && Array.IndexOf(allowedTypes, "parent") >= 0)
        {
            UnitScript parent = UnitScript.GetParent();
            if (parent != null)
            {
                return parent;
            }
        }
        
        UnitReference closestUnit = null;
        var closestUnitSqDist = float.MaxValue;
        UnitReference closestMatchingType = null;
        var closestMatchingTypeSqDist = float.MaxValue;
        var cutoffSq = cutoff*cutoff;

        for (var unitIndex = 0; unitIndex < nearbyUnits.Count; unitIndex++)
        {
            if (mustBeAlly && !ally[unitIndex])
            {
                continue;
            }

            if (mustBeEnemy && !enemy[unitIndex])
            {
                continue;
            }

            var distanceSq = sqDistance[unitIndex];
            if (distanceSq < 0 || distanceSq > cutoffSq)
            {
                // This unit wasn't considered nearby because it was
                // self-referential, dead or otherwise out of spec, or too far away.
                continue;
            }

            var unit = nearbyUnits[unitIndex];
            if (distanceSq < closestUnitSqDist)
            {
                closestUnitSqDist = distanceSq;
                closestUnit = unit;
            }

            var unitScript = unit.Instance;
            // Hidden units and unlisted templates can still be the closest unit overall but are
            // never a type match.
            if (distanceSq < closestMatchingTypeSqDist)
            {
                var noTypeSpec = allowedTypes == null;
                var matchingType = !noTypeSpec && Array.IndexOf(allowedTypes, unitScript.templateName) >= 0;
                var matchesTypeSpec = !unitScript.IsHidden() && (noTypeSpec || matchingType);
                if (matchesTypeSpec)
                {
                    closestMatchingTypeSqDist = distanceSq;
                    closestMatchingType = unit;
                }
            }
        }

        // The closest unit of any type is returned only when the spec contains "*"; with a null
        // spec every visible unit already matches.
        return (closestMatchingType != null)
            ? closestMatchingType.Instance
            : (allowedTypes != null && Array.IndexOf(allowedTypes, "*") >= 0 && closestUnit != null)
                ? closestUnit.Instance
                : null;
        }
    }

    private UnitScript NearestFamilyMember(string[] allowedTypes, float cutoff = DEFAULT_UNIT_SEARCH_CUTOFF)
    {
        using(AnomalyScript.Detector.SkipBlock("NearestFamilyMember")) {
            if (!hasPreparedFamily)
            {
                PrepareSortedFamily();
            }

            cutoff = Mathf.Clamp(cutoff, 0, DEFAULT_UNIT_SEARCH_CUTOFF);

            // "matriarch" in typespec: return the root of our object family
            if (allowedTypes != null && Array.IndexOf(allowedTypes, "matriarch") >= 0)
            {
                // child units can't be the closest unit, even if it's directly attached
                UnitScript root = UnitScript.GetRootAncestor();
                if (root != null)
                {
                    return root;
                }
            }
            // "parent" in typespec: return the nearest parent (or zero)
            else if (allowedTypes != null && Array.IndexOf(allowedTypes, "parent") >= 0)
            {
                UnitScript parent = UnitScript.GetParent();
                if (parent != null)
                {
                    return parent;
                }
            }
        
            UnitScript closestUnit = null;
            var closestUnitSqDist = float.MaxValue;
            UnitScript closestMatchingType = null;
            var closestMatchingTypeSqDist = float.MaxValue;
            var cutoffSq = cutoff*cutoff;

            for (var unitIndex = 0; unitIndex < family.Count; unitIndex++)
            {
                // Guards against the family list being longer than its cached distances.
                if (unitIndex >= familySqDistance.Count)
                {
                    // Not cached
                    continue;
                }

                var distanceSq = familySqDistance[unitIndex];
                if (distanceSq < 0 || distanceSq > cutoffSq)
                {
                    // This unit wasn't considered nearby because it was
                    // self-referential, dead or otherwise out of spec, or too far away.
                    continue;
                }

                var unit = family[unitIndex];
                if (distanceSq < closestUnitSqDist)
                {
                    closestUnitSqDist = distanceSq;
                    closestUnit = unit;
                }

                var unitScript = unit;
                if (distanceSq < closestMatchingTypeSqDist)
                {
                    var noTypeSpec = allowedTypes == null;
                    var matchingType = !noTypeSpec && Array.IndexOf(allowedTypes, unitScript.templateName) >= 0;
                    var matchesTypeSpec = !unitScript.IsHidden() && (noTypeSpec || matchingType);
                    if (matchesTypeSpec)
                    {
                        closestMatchingTypeSqDist = distanceSq;
                        closestMatchingType = unit;
                    }
                }
            }

            return (closestMatchingType != null)
                ? closestMatchingType
                : (allowedTypes != null && Array.IndexOf(allowedTypes, "*") >= 0 && closestUnit != null)
                    ? closestUnit
                    : null;
        }
    }
}
