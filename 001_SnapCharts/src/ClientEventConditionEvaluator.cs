/*
 * Evaluates tree-shaped client event conditions against a per-trigger context and the local
 * player's game state, and serializes those trees over a Lidgren NetBuffer. A Condition holds a
 * code, a name, three float parameters and optional child conditions; the nested Serializer writes
 * and reads the tree depth-first, putting a child count before the children. Eval is the public
 * entry point and logs every result, EvalRaw dispatches on the code, and the And, Or and Not
 * helpers recurse back through Eval. Most world-dependent codes return false when the singleton or
 * player unit they read is null.
 */
using System;
using Copper;
using System.Collections.Generic;
using VeldeNia.Common;
using UnityEngine;

public class ClientEventConditionEvaluator
{
    /// <summary>
    /// Per-evaluation inputs, passed by value down the whole recursion so every subcondition sees
    /// the same trigger data.
    /// </summary>
    public struct Context
    {
        public string TriggerName;
        public int TriggerCount;
        public Vector3 TriggerPos;
        /// <summary>
        /// Read by OnceKeySet and NotOnceKeySet; when null, both of those codes return false.
        /// </summary>
        public HashSet<string> OnceKeys;
        public int TriggerShortId;
    }

    /// <summary>
    /// Serialized as its int position, so inserting or reordering members changes what already
    /// written data decodes to.
    /// </summary>
    [Serializable]
    public enum ConditionCode
    {
        None,
        And,
        Or,
        Not,
        True,
        False,
        TriggerCount,
        MinTriggerCount,
        TriggerNth,
        InventoryOpen,
        LowHealth,
        LowEnergy,
        PlayerPlaneNearby,
        PlayerPlaneClass,
        OnceKeySet,
        NotOnceKeySet,
        MoreAlliesNearby,
        MoreEnemiesNearby,
        ApplicationFocused,
        MinPlayersOnRadar,
        MinEnemiesOnRadar,
        MinPortalsOnRadar,
        MinQuestsOnRadar,
        MinBuildingsOnRadar,
        MinLootbagsOnRadar,
        MinDungeonMarkersOnRadar,
        MaxActiveLoreTexts,
        MinPlayerPlaneLevel,
        MinPlayerPilotLevel,
        MaxPlayerPlaneLevel,
        MaxPlayerPilotLevel,
        PlayerNearPos,
    }

    /// <summary>
    /// One node of a condition tree; the meaning of name and value0 to value2 depends on code, e.g.
    /// PlayerNearPos reads value0 and value1 as x and y and value2 as the radius.
    /// </summary>
    [Serializable]
    public class Condition
    {
        [ConfigMandatory]
        public ConditionCode code;
        public string name;
        public float value0;
        public float value1;
        public float value2;
        /// <summary>
        /// Children used only by And, Or and Not; other codes ignore them.
        /// </summary>
        public Condition[] subconditions;

        public override string ToString()
        {
            return string.Format(
                "[Condition code: {0} name: {1} values: {2} {3} {4}]",
                code,
                name,
                value0,
                value1,
                value2);
        }

        /// <summary>
        /// Wire layout per node is code, name, value0, value1, value2, child count, then each child
        /// in the same layout, recursively.
        /// </summary>
        public class Serializer : Copper.ICopperSerializer<ClientEventConditionEvaluator.Condition>
        {
            public void Write(Lidgren.Network.NetBuffer buf, ref ClientEventConditionEvaluator.Condition o)
            {
                buf.Write((int)o.code);
                buf.Write(o.name);
                buf.Write(o.value0);
                buf.Write(o.value1);
                buf.Write(o.value2);
                // A null child array is written as count 0, and Read turns count 0 back into null,
                // so an empty array round-trips as null.
                buf.Write(o.subconditions == null ? 0 : o.subconditions.Length);
                if (o.subconditions != null)
                {
                    foreach (var sub in o.subconditions)
                    {
                        var temp = sub;
                        Write(buf, ref temp);
                    }
                }
            }

            public void Read(Lidgren.Network.NetBuffer buf, out ClientEventConditionEvaluator.Condition o)
            {
                // Fields are read in exactly the order Write emits them; changing one side without
                // the other misaligns every later field.
                o = new ClientEventConditionEvaluator.Condition();
                o.code = (ClientEventConditionEvaluator.ConditionCode)buf.ReadInt32();
                o.name = buf.ReadStringWithNullEmpty();
                o.value0 = buf.ReadFloat();
                o.value1 = buf.ReadFloat();
                o.value2 = buf.ReadFloat();
                int numSubconditions = buf.ReadInt32();
                // Every serialized condition takes at least 16 bytes (code, three values, count).
                long remainingBytes = (buf.LengthBits - buf.Position) / 8;
                // Rejects a count the remaining bytes cannot hold before the array is allocated;
                // e.g. with 100 bytes left, 100 / 16 = 6, so a count of 7 throws while 6 passes.
                // The check runs again at each nested level.
                if (numSubconditions > 0 && numSubconditions > remainingBytes / 16)
                {
                    throw new Lidgren.Network.NetException("Condition subcondition count exceeds the remaining buffer data");
                }
                // A zero or negative count leaves subconditions null.
                if (numSubconditions > 0)
                {
                    o.subconditions = new ClientEventConditionEvaluator.Condition[numSubconditions];
                    for (int i = 0; i < numSubconditions; ++i)
                    {
                        Read(buf, out o.subconditions[i]);
                    }
                }
            }

            public int GetSize(ref ClientEventConditionEvaluator.Condition o)
            {
                // Must match the bytes Write produces: 4 for the code, the name's serialized size,
                // 12 for the three floats and 4 for the count, plus each child's size added
                // recursively.
                int size = 4 +
                           Copper.StringCopperSerializerExtensions.GetCopperSerializedSize(o.name) +
                           4 + // value0
                           4 + // value1
                           4 + // value2
                           4; // num subconditions
                if (o.subconditions != null)
                {
                    foreach (var sub in o.subconditions)
                    {
                        var temp = sub;
                        size += GetSize(ref temp);
                    }
                }
                return size;
            }
        }
    }

    /// <summary>
    /// Public entry point; And, Or and Not call back into this method, so every nested node's
    /// result is logged too.
    /// </summary>
    public bool Eval(Condition condition, Context context)
    {
        // Logging happens after evaluation, so the log line shows the final result of the node
        // including its subtree.
        bool result = EvalRaw(condition, context);
        if (condition != null) {
            Jot.Msg("trigger", "Eval", condition.code, condition.name, condition.value0, condition.value1, condition.value2, "->", result);
        } else {
            Jot.Msg("trigger", "Eval null ->", result);
        }
        return result;
    }

    private bool EvalRaw(Condition condition, Context context)
    {
        using (new VeldeNia.Common.ProfileSample("EvalRaw"))
        {
            // A missing condition counts as satisfied, so a trigger with no condition always
            // passes.
            if (condition == null)
            {
                return true;
            }

            // None, and any code outside the enum read from the wire, fall to the default branch
            // and return false.
            switch (condition.code)
            {
                case ConditionCode.True:
                    return true;
                case ConditionCode.False:
                    return false;
                case ConditionCode.And:
                case ConditionCode.Or:
                    return BooleanLogic(condition, context);
                case ConditionCode.Not:
                    return NotLogic(condition, context);
                case ConditionCode.TriggerCount:
                    // value0 is floored, so 2.9 requires a count of exactly 2.
                    return context.TriggerCount == Mathf.FloorToInt(condition.value0);
                case ConditionCode.MinTriggerCount:
                    return context.TriggerCount >= Mathf.FloorToInt(condition.value0);
                case ConditionCode.TriggerNth:
                    // True on every multiple of the floored value0; with 3, counts 0, 3 and 6 pass
                    // and 4 does not.
                    return (context.TriggerCount % Mathf.FloorToInt(condition.value0)) == 0;
                case ConditionCode.PlayerNearPos:
                    var playerUnit = UnitScript.localPlayerUnitScript;
                    if (playerUnit == null)
                    {
                        return false;
                    }
                    // The target point has z = 0 while the player's position keeps its own z, so
                    // the distance is measured in three dimensions.
                    return Vector3.Distance(playerUnit.transform.position, new Vector3(condition.value0, condition.value1, 0f)) < condition.value2;
                case ConditionCode.PlayerPlaneNearby:
                    var playerUnit2 = UnitScript.localPlayerUnitScript;
                    if (playerUnit2 == null)
                    {
                        return false;
                    }
                    // Uses the trigger's position from the context, not a configured point, with
                    // value0 as the radius.
                    return Vector3.Distance(playerUnit2.transform.position, context.TriggerPos) < condition.value0;
                case ConditionCode.LowEnergy:
                    var playerUnit3 = UnitScript.localPlayerUnitScript;
                    if (playerUnit3 == null)
                    {
                        return false;
                    }
                    return playerUnit3.getEnergy() < condition.value0;
                case ConditionCode.LowHealth:
                    var playerUnit4 = UnitScript.localPlayerUnitScript;
                    if (playerUnit4 == null)
                    {
                        return false;
                    }
                    return playerUnit4.getHealth() < condition.value0;
                case ConditionCode.InventoryOpen:
                    return PlayerHud.Instance != null &&
                           PlayerHud.Instance.IsWholeInventoryShowing(false);
                case ConditionCode.OnceKeySet:
                    // NotOnceKeySet below is not the plain negation of this case: with OnceKeys
                    // null both return false.
                    return context.OnceKeys != null &&
                           context.OnceKeys.Contains(condition.name);
                case ConditionCode.NotOnceKeySet:
                    return context.OnceKeys != null &&
                           !context.OnceKeys.Contains(condition.name);
                case ConditionCode.MinPlayerPlaneLevel:
                {
                    // The Min level codes compare inclusively and the Max codes exclusively; with
                    // value0 5 and level 5, MinPlayerPlaneLevel passes and MaxPlayerPlaneLevel
                    // fails.
                    if (GameClient.Instance == null)
                        return false;
                    var plr = GameClient.Instance.GetLocalPlayerRecord();
                    return plr != null && plr.currentPlaneRecord != null &&
                        plr.currentPlaneRecord.level >= condition.value0;
                }
                case ConditionCode.MinPlayerPilotLevel:
                {
                    if (GameClient.Instance == null)
                        return false;
                    var plr = GameClient.Instance.GetLocalPlayerRecord();
                    return plr != null && plr.pilotLevel >= condition.value0;
                }
                case ConditionCode.MaxPlayerPlaneLevel:
                {
                    if (GameClient.Instance == null)
                        return false;
                    var plr = GameClient.Instance.GetLocalPlayerRecord();
                    return plr != null && plr.currentPlaneRecord != null &&
                        plr.currentPlaneRecord.level < condition.value0;
                }
                case ConditionCode.MaxPlayerPilotLevel:
                {
                    if (GameClient.Instance == null)
                        return false;
                    var plr = GameClient.Instance.GetLocalPlayerRecord();
                    return plr != null && plr.pilotLevel < condition.value0;
                }
                case ConditionCode.PlayerPlaneClass:
                {
                    if (GameClient.Instance == null)
                        return false;
                    var plr = GameClient.Instance.GetLocalPlayerRecord();
                    return plr != null && plr.currentPlaneRecord != null &&
                        plr.currentPlaneRecord.planeClass == condition.name;
                }
                // value0 is the count that must be exceeded and value1 the distance limit passed
                // to the helper.
                case ConditionCode.MoreAlliesNearby:
                {
                    var limit = condition.value0;
                    var dist = condition.value1;
                    return MoreEnemyOrAllyNearby(limit, dist, true);
                }
                case ConditionCode.MoreEnemiesNearby:
                {
                    var limit = condition.value0;
                    var dist = condition.value1;
                    return MoreEnemyOrAllyNearby(limit, dist, false);
                }
                case ConditionCode.ApplicationFocused:
                    return GameClient.Instance != null && GameClient.Instance.HasFocus;
                case ConditionCode.MinPlayersOnRadar:
                {
                    // Each radar case fetches all seven counts and tests one of them with an
                    // inclusive minimum against value0.
                    if (Radar.Instance == null)
                        return false;
                    int nPlayer, nQuest, nPortal, nEnemy, nBuilding, nLootbag, nDungeon;
                    Radar.Instance.GetCounts(out nPlayer, out nQuest, out nPortal, out nEnemy, out nBuilding, out nLootbag, out nDungeon);
                    return nPlayer >= condition.value0;
                }
                case ConditionCode.MinEnemiesOnRadar:
                {
                    if (Radar.Instance == null)
                        return false;
                    int nPlayer, nQuest, nPortal, nEnemy, nBuilding, nLootbag, nDungeon;
                    Radar.Instance.GetCounts(out nPlayer, out nQuest, out nPortal, out nEnemy, out nBuilding, out nLootbag, out nDungeon);
                    return nEnemy >= condition.value0;
                }
                case ConditionCode.MinPortalsOnRadar:
                {
                    if (Radar.Instance == null)
                        return false;
                    int nPlayer, nQuest, nPortal, nEnemy, nBuilding, nLootbag, nDungeon;
                    Radar.Instance.GetCounts(out nPlayer, out nQuest, out nPortal, out nEnemy, out nBuilding, out nLootbag, out nDungeon);
                    return nPortal >= condition.value0;
                }
                case ConditionCode.MinQuestsOnRadar:
                {
                    if (Radar.Instance == null)
                        return false;
                    int nPlayer, nQuest, nPortal, nEnemy, nBuilding, nLootbag, nDungeon;
                    Radar.Instance.GetCounts(out nPlayer, out nQuest, out nPortal, out nEnemy, out nBuilding, out nLootbag, out nDungeon);
                    return nQuest >= condition.value0;
                }
                case ConditionCode.MinBuildingsOnRadar:
                {
                    if (Radar.Instance == null)
                        return false;
                    int nPlayer, nQuest, nPortal, nEnemy, nBuilding, nLootbag, nDungeon;
                    Radar.Instance.GetCounts(out nPlayer, out nQuest, out nPortal, out nEnemy, out nBuilding, out nLootbag, out nDungeon);
                    return nBuilding >= condition.value0;
                }
                case ConditionCode.MinLootbagsOnRadar:
                {
                    if (Radar.Instance == null)
                        return false;
                    int nPlayer, nQuest, nPortal, nEnemy, nBuilding, nLootbag, nDungeon;
                    Radar.Instance.GetCounts(out nPlayer, out nQuest, out nPortal, out nEnemy, out nBuilding, out nLootbag, out nDungeon);
                    return nLootbag >= condition.value0;
                }
                case ConditionCode.MinDungeonMarkersOnRadar:
                {
                    if (Radar.Instance == null)
                        return false;
                    int nPlayer, nQuest, nPortal, nEnemy, nBuilding, nLootbag, nDungeon;
                    Radar.Instance.GetCounts(out nPlayer, out nQuest, out nPortal, out nEnemy, out nBuilding, out nLootbag, out nDungeon);
                    return nDungeon >= condition.value0;
                }
                case ConditionCode.MaxActiveLoreTexts:
                    // Inclusive: with value0 2, two active lore texts still pass and three fail.
                    return LoreText.ActiveLoreTextEffects.Count <= condition.value0;
                default:
                    return false;
            }
        }
    }
    
    /// <summary>
    /// Counts known units whose team has the requested relation to the local player's team and
    /// whose squared offset from the player is below distSquared, skipping null records, null
    /// entities and entities that are not UnitScript.
    /// </summary>
    private bool MoreEnemyOrAllyNearby(float limit, float dist, bool isAlly)
    {
        if (GameClient.Instance == null || GameClient.Instance.EntHand == null || GameClient.Instance.EntHand._knownUnits == null)
        {
            return false;
        }
        
        var player = UnitScript.localPlayerUnitScript;
        if (player == null)
        {
            return false;
        }

        var playerPos = player.transform.position;
        int counter = 0;
        float distSquared = dist;

        var UnitRecordsDict = GameClient.Instance.EntHand._knownUnits;
        foreach (KeyValuePair<int, NetworkUnitRecord> kv in UnitRecordsDict)
        {
            if (kv.Value == null)
            {
                continue;
            }

            var entity = kv.Value.entity;
            if (entity == null)
            {
                continue;
            }

            var unit = entity as UnitScript;
            if (unit == null)
            {
                continue;
            }

            // isAlly picks which relation is tested, so one loop serves both MoreAlliesNearby and
            // MoreEnemiesNearby.
            bool relation = isAlly ? unit.team.isAlly(player.team) : unit.team.isEnemy(player.team);
            if (relation)
            {
                if ((unit.transform.position - playerPos).sqrMagnitude < distSquared)
                {
                    counter++;
                }
            }
        }
        
        // Strictly greater: with limit 2, at least three matching units are needed.
        return counter > limit;
    }

    /// <summary>
    /// Shared by And and Or; an empty or missing child list gives false for both, so And is not
    /// vacuously true here.
    /// </summary>
    private bool BooleanLogic(Condition condition, Context context)
    {
        if (condition.subconditions == null || condition.subconditions.Length == 0)
        {
            return false;
        }

        switch (condition.code)
        {
            // Stops at the first false child, so later children are neither evaluated nor logged.
            case ConditionCode.And:
                foreach (var e in condition.subconditions)
                {
                    if (!Eval(e, context))
                    {
                        return false;
                    }
                }
                return true;
            // Stops at the first true child; false only when every child is false.
            case ConditionCode.Or:
                foreach (var e in condition.subconditions)
                {
                    if (Eval(e, context))
                    {
                        return true;
                    }
                }
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Negates only the first child; further children are never evaluated, and a missing or empty
    /// child list gives false.
    /// </summary>
    private bool NotLogic(Condition condition, Context context)
    {
        if (condition.subconditions == null || condition.subconditions.Length == 0)
        {
            return false;
        }

        foreach (var e in condition.subconditions)
        {
            return !Eval(e, context);
        }

        return false;
    }
}
