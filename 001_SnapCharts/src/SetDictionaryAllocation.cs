/*
 * Each frame repeats one operation count times on tiny permission-keyed dictionaries and sets,
 * with phase choosing which operation runs. Phases 1 to 4 test hits and misses with the default
 * comparer, 5 and 6 test remove and re-add, 7 is an empty-loop baseline, 8 and 9 fetch the first
 * entry through an enumerator, and 10 to 13 repeat the lookups with a custom comparer. Successes
 * tallies the results so each loop's work is used. Any phase outside 1 to 13 runs nothing.
 */
using System.Collections.Generic;
using UnityEngine;

public class SetDictionaryAllocation
    : MonoBehaviour
{
    public Dictionary<PermissionEnum, bool> dict;
    public HashSet<PermissionEnum> set;
    public Dictionary<PermissionEnum, bool> dict2;
    public HashSet<PermissionEnum> set2;

    public int phase = 0;
    public int count = 1000;

    /// <summary>
    /// Reset each frame, so it shows the last frame's tally: phase 1 with count 1000 gives 1000.
    /// </summary>
    public int successes = 0;

    void Start()
    {
        dict = new Dictionary<PermissionEnum, bool>();
        set = new HashSet<PermissionEnum>();
        // The second pair uses PermissionEnumComparer, so phases 10 to 13 differ from 1 to 4 only
        // in the comparer.
        dict2 = new Dictionary<PermissionEnum, bool>(new PermissionEnumComparer());
        set2 = new HashSet<PermissionEnum>(new PermissionEnumComparer());

        // Each collection holds exactly REARRANGE and WEAPON, so REARRANGE lookups hit.
        dict.Add(PermissionEnum.REARRANGE, true);
        dict.Add(PermissionEnum.WEAPON, true);
        set.Add(PermissionEnum.REARRANGE);
        set.Add(PermissionEnum.WEAPON);

        dict2.Add(PermissionEnum.REARRANGE, true);
        dict2.Add(PermissionEnum.WEAPON, true);
        set2.Add(PermissionEnum.REARRANGE);
        set2.Add(PermissionEnum.WEAPON);
    }

    void Update()
    {
        successes = 0;

        if (phase == 1)
        {
            for (int i = 0; i < count; ++i)
            {
                successes += dict.ContainsKey(PermissionEnum.REARRANGE) ? 1 : 0;
            }
        }

        // JUMP_SCARE is never added, so this phase, like 4, 11 and 13, times misses and leaves
        // successes at 0.
        if (phase == 2)
        {
            for (int i = 0; i < count; ++i)
            {
                successes += dict.ContainsKey(PermissionEnum.JUMP_SCARE) ? 1 : 0;
            }
        }

        if (phase == 3)
        {
            for (int i = 0; i < count; ++i)
            {
                successes += set.Contains(PermissionEnum.REARRANGE) ? 1 : 0;
            }
        }

        if (phase == 4)
        {
            for (int i = 0; i < count; ++i)
            {
                successes += set.Contains(PermissionEnum.JUMP_SCARE) ? 1 : 0;
            }
        }

        // The remove always finds the key, so the add that follows never throws on a duplicate.
        if (phase == 5)
        {
            for (int i = 0; i < count; ++i)
            {
                dict.Remove(PermissionEnum.REARRANGE);
                dict.Add(PermissionEnum.REARRANGE, true);
            }
        }

        if (phase == 6)
        {
            for (int i = 0; i < count; ++i)
            {
                set.Remove(PermissionEnum.REARRANGE);
                set.Add(PermissionEnum.REARRANGE);
            }
        }

        // This loop only counts, giving the loop's own cost, with successes equal to count.
        if (phase == 7)
        {
            for (int i = 0; i < count; ++i)
            {
                successes++;
            }
        }

        if (phase == 8)
        {
            for (int i = 0; i < count; ++i)
            {
                // A var typed from Dictionary.GetEnumerator keeps the struct enumerator unboxed.
                // Each pass starts over at the first entry.
                var enumerator = dict.GetEnumerator();
                enumerator.MoveNext();
                // The first key is masked with RIGHT_SWIPE, and a nonzero result counts as a
                // success.
                successes += (enumerator.Current.Key & PermissionEnum.RIGHT_SWIPE) > 0 ? 1 : 0;
            }
        }

        if (phase == 9)
        {
            for (int i = 0; i < count; ++i)
            {
                var enumerator = set.GetEnumerator();
                enumerator.MoveNext();
                successes += (enumerator.Current & PermissionEnum.RIGHT_SWIPE) > 0 ? 1 : 0;
            }
        }

        if (phase == 10)
        {
            for (int i = 0; i < count; ++i)
            {
                successes += dict2.ContainsKey(PermissionEnum.REARRANGE) ? 1 : 0;
            }
        }

        if (phase == 11)
        {
            for (int i = 0; i < count; ++i)
            {
                successes += dict2.ContainsKey(PermissionEnum.JUMP_SCARE) ? 1 : 0;
            }
        }

        if (phase == 12)
        {
            for (int i = 0; i < count; ++i)
            {
                successes += set2.Contains(PermissionEnum.REARRANGE) ? 1 : 0;
            }
        }

        if (phase == 13)
        {
            for (int i = 0; i < count; ++i)
            {
                successes += set2.Contains(PermissionEnum.JUMP_SCARE) ? 1 : 0;
            }
        }
    }
}
