/*
 * Loads named instant effects, each a list of timed steps, and indexes them both by name and by a
 * short ID. FromDoc rebuilds the ID index from scratch on every load, copies each dictionary key
 * into its effect's name, and sorts every step list by time so later code can walk the steps in
 * order.
 */
using System;
using System.Collections.Generic;
using DarkConfig;
using VeldeNia.Common;

public class InstantEffectStep
{
    public float time;
    public string prefab;
    public bool doesRotateWithUnit = true;
    public bool doesFollowUnit = true;
    public GunMountSFXConfig sfx;
    public OffsetConfig offset;
    public string animationTriggerName;
    public string animationStateToPlay;
    public bool isOffsetAbsolutePosition;

    public override string ToString()
    {
        return string.Format("IES({0}, {1}, {2}, {3})", time, prefab, sfx, animationTriggerName);
    }
}

public class InstantEffectConfig
{
    public string name;
    public List<InstantEffectStep> steps;

    public short IDOverride;
    /// <summary>
    /// The name's reliable hash cut to its low 16 bits, unless IDOverride is non-zero; two
    /// different names can land on the same short, which FromDoc reports as a duplicate.
    /// </summary>
    public short ID { get { return IDOverride != 0 ? IDOverride : (short)name.GetReliableHash(); } }
}

public class InstantEffectConfigContainer
{
    public Dictionary<string, InstantEffectConfig> byName;
    public Dictionary<short, InstantEffectConfig> byID = new Dictionary<short, InstantEffectConfig>();

    public static InstantEffectConfigContainer FromDoc(InstantEffectConfigContainer existing, DocNode doc)
    {
        if (existing == null)
		{
            existing = new InstantEffectConfigContainer();
		}
        existing.byID.Clear();  // Full reroll, don't want duplicates
        ConfigReifier.Reify(ref existing.byName, doc);
        foreach (var kv in existing.byName)
        {
            kv.Value.name = kv.Key; // Make sure it is set for reverse lookup
            if (kv.Value.steps != null)
			{
                // List.Sort is not stable, so steps that share the same time keep no set order
                // among themselves.
                kv.Value.steps.Sort((a, b) => a.time.CompareTo(b.time));    // Sort them in ascending order on time
			}
            var id = kv.Value.ID;
            if (existing.byID.ContainsKey(id))
			{
                Jot.Error("Duplicate instant effect id", id, "use IDOverride to give it a unique one");
                UnityEngine.Debug.Break();
			}
            existing.byID.Add(id, kv.Value);
        }
        return existing;
    }
}
