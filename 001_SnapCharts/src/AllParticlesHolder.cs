using PathologicalGames;
using System.Collections.Generic;
using System;
using UnityEngine;

[Serializable]
public class NamedParticles
{
    public string Name;

    public ExplicitParticlesHolder Particles;
}

/*
 * Holds my particles, let's you get them as template from Instance.
 * 
 */
public class AllParticlesHolder : MonoBehaviour
{
    public NamedParticles[] AllParticles;

    public static AllParticlesHolder Instance;

    SpawnPool s_pfxPool;

    Dictionary<string, NamedParticles> byName;

    void OnValidate()
    {
        if (AllParticles == null)
        {
            return;
        }

        foreach (var entry in AllParticles)
        {
            var holder = entry.Particles;
            if (holder != null)
            {
                holder.OnValidate();
            }
        }
    }

    void Awake()
    {
        Instance = this;
        byName = new Dictionary<string, NamedParticles>();
        foreach (var entry in AllParticles)
        {
            // Duplicate names overwrite each other, so the last entry with a name wins.
            byName[entry.Name] = entry;
        }
    }

    void Start()
    {
        // The PFX pool is only fetched when rendering or running autopilot headless; otherwise
        // s_pfxPool stays null and the pool branch in DoInstant is never taken.
        if (GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless)
        {
            s_pfxPool = PoolManager.Pools["PFX"];
        }
    }

    public ExplicitParticlesHolder GetClone(string name)
    {
        ExplicitParticlesHolder original = Get(name);
        // Throws if the name is unknown, because Get returns null.
        return original.Clone();
    }

    public ExplicitParticlesHolder Get(string name)
    {
        NamedParticles holder;
        byName.TryGetValue(name, out holder);
        if (holder == null)
        {
            return null;
        }
        return holder.Particles;
    }

    public void DoInstant(string name, Vector3 position, Quaternion rotation, float currentScale)
    {
        NamedParticles holder;
        byName.TryGetValue(name, out holder);

        // A holder with no systems is spawned as a prefab through the pool. An unknown name leaves
        // holder null and this line throws.
        if (holder.Particles.Systems.Count == 0 && s_pfxPool != null) // this might be a legacy prefab in which case, they are just waiting for it to spawn on its own. :/
        {
            //watch out: if Trigger doesn't trigger quite right because name wasn't properly hooked up for instance, this will kick off as well.
            s_pfxPool.Spawn(holder.Particles.Prefab, position, rotation);
            return;
        }

        holder.Particles.TriggerInitial(position, rotation, currentScale);
    }
}
