using System;
using System.Collections.Generic;

/// <summary>
/// A player's buffs. The server sends the whole list or one new buff; the client keeps its copy
/// with the same rules. A buff stacks up to its config's stacks (and up to the stacks of each of
/// its tags); one more is refused, or replaces the oldest with the ReplaceOldest rule. Buffs end at
/// their end time. While the list is linked to the unit the player flies, the stat mods of the
/// buffs active for that plane count in the unit's stats, and buffs that start or end there say
/// their dialogue.
/// </summary>
public class BuffList : IStatModifierProvider
{
    /// <summary>
    /// One line of the buff HUD: a buff and how many of its kind are stacked under it.
    /// </summary>
    public class BuffHudStack
    {
        public BuffInstance buff;
        public int count;
    }

    private readonly List<BuffInstance> buffs;

    private UnitScript linkedUnitScript;
    private string linkedCharacterId;

    private int statModLevel_plane;
    private int statModLevel_pilot;
    private int statModLevel_nearbyPlayers;

    private static readonly List<StatMod> s_tmpStatMods = new List<StatMod>();

    public BuffList(List<BuffInstance> buffs)
    {
        this.buffs = buffs ?? new List<BuffInstance>();
    }

    public int Count
    {
        get { return buffs.Count; }
    }

    public BuffInstance this[int index]
    {
        get { return buffs[index]; }
    }

    #region Changes from the server

    /// <summary>
    /// Takes the server's whole list in place of this one.
    /// </summary>
    public void ClientReceiveNewBuffs(BuffList newBuffs)
    {
        var ended = buffs.FindAll(b => IndexOf(newBuffs.buffs, b) < 0);
        var started = newBuffs.buffs.FindAll(b => IndexOf(buffs, b) < 0);

        buffs.Clear();
        buffs.AddRange(newBuffs.buffs);

        foreach (var buff in ended)
        {
            buff.DialogueOnEvent("onEnd");
        }
        foreach (var buff in started)
        {
            buff.DialogueOnEvent("onStart");
        }
        OnChanged();
    }

    public void AddFromServer(BuffInstance buff)
    {
        if (Add(buff))
        {
            buff.DialogueOnEvent("onStart");
            OnChanged();
        }
    }

    /// <summary>
    /// The server's own add, under the same rules; false when the buff is refused.
    /// </summary>
    public bool AddOnServer(BuffInstance buff)
    {
        if (!Add(buff))
        {
            return false;
        }
        OnChanged();
        return true;
    }

    /// <summary>
    /// Adds the buff under the stacking rules; false when it is refused or already here.
    /// </summary>
    private bool Add(BuffInstance buff)
    {
        if (IndexOf(buffs, buff) >= 0)
        {
            return false;
        }
        if (!MakeRoom(buff, b => b.id == buff.id, buff.stacks))
        {
            return false;
        }
        if (buff.tags != null)
        {
            foreach (var tag in buff.tags)
            {
                if (!MakeRoom(buff, b => b.tags != null && b.tags.Contains(tag), tag.stacks))
                {
                    return false;
                }
            }
        }
        buffs.Add(buff);
        return true;
    }

    /// <summary>
    /// Makes room for one more buff of a kind that may stack up to maxStacks (0 or less: no
    /// limit). When the kind is full the new buff's rule decides: Ignore refuses it,
    /// ReplaceOldest removes the oldest of the kind.
    /// </summary>
    private bool MakeRoom(BuffInstance buff, Predicate<BuffInstance> isSameKind, int maxStacks)
    {
        if (maxStacks <= 0)
        {
            return true;
        }
        var sameKind = buffs.FindAll(isSameKind);
        if (sameKind.Count < maxStacks)
        {
            return true;
        }
        if (buff.stackOverflowRule != BuffStackOverflowRule.ReplaceOldest)
        {
            return false;
        }
        sameKind.Sort((a, b) => a.startTime.CompareTo(b.startTime));
        for (int i = 0; i <= sameKind.Count - maxStacks; ++i)
        {
            buffs.RemoveAt(IndexOf(buffs, sameKind[i]));
        }
        return true;
    }

    private static int IndexOf(List<BuffInstance> list, BuffInstance buff)
    {
        return list.FindIndex(b => b.Equals(buff));
    }

    #endregion

    /// <summary>
    /// Removes the buffs whose end time has passed; true when some did.
    /// </summary>
    public bool Update(DateTime utcNow)
    {
        var removed = false;
        for (int i = buffs.Count - 1; i >= 0; --i)
        {
            var buff = buffs[i];
            if (buff.HasExpiredByTime(utcNow))
            {
                buffs.RemoveAt(i);
                removed = true;
                if (linkedUnitScript != null && linkedUnitScript.isLocalPlayerPlane)
                {
                    buff.DialogueOnEvent("onEnd");
                }
            }
        }
        if (removed)
        {
            OnChanged();
        }
        return removed;
    }

    /// <summary>
    /// How many buffs have that id or carry the tag of that id.
    /// </summary>
    public int GetBuffOrTagCount(string buffOrTag)
    {
        int count = 0;
        foreach (var buff in buffs)
        {
            if (buff.id == buffOrTag || (buff.tags != null && buff.tags.Exists(t => t.id == buffOrTag)))
            {
                count++;
            }
        }
        return count;
    }

    public bool IsMiniRadarStaticNoise()
    {
        foreach (var buff in buffs)
        {
            if (!buff.IsActiveForPlane(linkedCharacterId) || buff.config.effects == null)
            {
                continue;
            }
            foreach (var effect in buff.config.effects)
            {
                if (effect != null && effect.miniRadarStaticNoise)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The visible buffs active for the record's plane, those of one id that stack on the HUD as
    /// one line (showing the one that ends last), the highest sort priority first.
    /// </summary>
    public List<BuffHudStack> GetSortedHudStacks(PlayerRecord record)
    {
        var characterId = record == null ? null : record.activeCharacterId;
        var stacks = new List<BuffHudStack>();
        foreach (var buff in buffs)
        {
            if (!buff.hudVisible || !buff.IsActiveForPlane(characterId))
            {
                continue;
            }
            var stack = buff.hudStacks ? stacks.Find(s => s.buff.hudStacks && s.buff.id == buff.id) : null;
            if (stack == null)
            {
                stacks.Add(new BuffHudStack { buff = buff, count = 1 });
                continue;
            }
            stack.count++;
            if (buff.endTime > stack.buff.endTime)
            {
                stack.buff = buff;
            }
        }
        // Stable, so equal priorities keep the list's order.
        var sorted = new List<BuffHudStack>(stacks.Count);
        foreach (var stack in stacks)
        {
            int at = sorted.FindIndex(s => s.buff.hudSortPriority < stack.buff.hudSortPriority);
            sorted.Insert(at < 0 ? sorted.Count : at, stack);
        }
        return sorted;
    }

    #region The linked unit

    public void LinkUnitScript(UnitScript unitScript, string characterId)
    {
        linkedUnitScript = unitScript;
        linkedCharacterId = characterId;
        OnChanged();
    }

    /// <summary>
    /// Unlinks the unit, unless the list has been linked to another one since.
    /// </summary>
    public void ClearLinkedUnitScript(PlayerScript playerScript)
    {
        if (playerScript != null && linkedUnitScript != playerScript)
        {
            return;
        }
        linkedUnitScript = null;
        linkedCharacterId = null;
    }

    /// <summary>
    /// The linked unit works its stats out again with the buffs as they are now.
    /// </summary>
    private void OnChanged()
    {
        if (linkedUnitScript != null)
        {
            linkedUnitScript.WipeCachedStatMods(false);
        }
    }

    #endregion

    #region IStatModifierProvider

    public void SetStatModLevels(int planeLevel, int pilotLevel, int nearbyPlayers)
    {
        statModLevel_plane = planeLevel;
        statModLevel_pilot = pilotLevel;
        statModLevel_nearbyPlayers = nearbyPlayers;
    }

    public MultiplicativeStatMod GetMultiplicativeStatModifier(string stat)
    {
        return ActiveStatMods().GetMultiplicativeStatModifier(stat, 1, GetLevelBySource);
    }

    public AdditiveStatMod GetAdditiveStatModifier(string stat)
    {
        return ActiveStatMods().GetAdditiveStatModifier(stat, StatModMath.Add, 1, GetLevelBySource);
    }

    public AdditiveStatMod GetPostAdditiveStatModifier(string stat)
    {
        return ActiveStatMods().GetAdditiveStatModifier(stat, StatModMath.PostAdd, 1, GetLevelBySource);
    }

    /// <summary>
    /// The stat mods of the buffs active for the linked plane, in a shared list.
    /// </summary>
    private List<StatMod> ActiveStatMods()
    {
        s_tmpStatMods.Clear();
        foreach (var buff in buffs)
        {
            if (!buff.IsActiveForPlane(linkedCharacterId) || buff.config.effects == null)
            {
                continue;
            }
            foreach (var effect in buff.config.effects)
            {
                if (effect != null && effect.statMod != null)
                {
                    s_tmpStatMods.Add(effect.statMod);
                }
            }
        }
        return s_tmpStatMods;
    }

    private int GetLevelBySource(int contextLevel, StatMod.LevelingSource levelingSource)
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

    #endregion

    public override string ToString()
    {
        return string.Format("BuffList({0})", buffs.Count);
    }
}
