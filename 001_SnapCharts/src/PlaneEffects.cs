using System.Collections.Generic;
using PathologicalGames;
using UnityEngine;

/// <summary>
/// Drives a plane's trails from the plane's state. SetupArt puts the normal and the super-speed
/// trail (from the "Trails" pool: the decoration's override, else the art's PlaneTrailHolder
/// prefab) on the art's trail holder. SuperSpeedValue and ChillValue follow the unit's super speed
/// and chilling smoothly from 0 to 1 (the engine sound reads them too); the super trail shows at
/// SuperSpeedValue and the normal trail at the rest.
/// </summary>
public class PlaneEffects : MonoBehaviour
{
    const string TRAIL_POOL = "Trails";

    /// <summary>How much of the way from 0 to 1 the values move in a second.</summary>
    public float ValueChangePerSecond = 4f;

    public Transform NormalTrailPrefabOverride;
    public Transform SuperTrailPrefabOverride;

    public float SuperSpeedValue { get; private set; }
    public float ChillValue { get; private set; }

    UnitScript unitScript;
    Transform normalTrail;
    Transform superTrail;
    readonly List<EffectControl> normalControls = new List<EffectControl>();
    readonly List<EffectControl> superControls = new List<EffectControl>();

    void Awake()
    {
        unitScript = GetComponent<UnitScript>();
    }

    public void SetupArt(Transform art)
    {
        ManualDespawn();

        var holder = art.GetComponentInChildren<PlaneTrailHolder>();
        if (holder == null)
        {
            return;
        }
        normalTrail = SpawnTrail(NormalTrailPrefabOverride != null ? NormalTrailPrefabOverride : holder.normalTrailPrefab, holder.transform, normalControls);
        superTrail = SpawnTrail(SuperTrailPrefabOverride != null ? SuperTrailPrefabOverride : holder.superTrailPrefab, holder.transform, superControls);
        Apply();
    }

    static Transform SpawnTrail(Transform prefab, Transform parent, List<EffectControl> controls)
    {
        if (prefab == null)
        {
            return null;
        }
        var trail = PoolManager.Pools[TRAIL_POOL].Spawn(prefab, parent);
        trail.localPosition = Vector3.zero;
        trail.localRotation = Quaternion.identity;
        controls.AddRange(trail.GetComponentsInChildren<EffectControl>());
        foreach (var control in controls)
        {
            control.Init();
        }
        return trail;
    }

    /// <summary>
    /// Gives the trails back to their pool; the values start again from 0.
    /// </summary>
    public void ManualDespawn()
    {
        var pool = PoolManager.Pools.ContainsKey(TRAIL_POOL) ? PoolManager.Pools[TRAIL_POOL] : null;
        if (pool != null)
        {
            if (normalTrail != null && pool.IsSpawned(normalTrail))
            {
                pool.Despawn(normalTrail);
            }
            if (superTrail != null && pool.IsSpawned(superTrail))
            {
                pool.Despawn(superTrail);
            }
        }
        normalTrail = null;
        superTrail = null;
        normalControls.Clear();
        superControls.Clear();
        SuperSpeedValue = 0f;
        ChillValue = 0f;
    }

    void Update()
    {
        if (unitScript == null)
        {
            return;
        }
        var step = ValueChangePerSecond * Time.deltaTime;
        SuperSpeedValue = Mathf.MoveTowards(SuperSpeedValue, unitScript.Superspeeding ? 1f : 0f, step);
        ChillValue = Mathf.MoveTowards(ChillValue, unitScript.IsChilling ? 1f : 0f, step);
        Apply();
    }

    void Apply()
    {
        EffectControl.Apply(normalControls, 1f - SuperSpeedValue);
        EffectControl.Apply(superControls, SuperSpeedValue);
    }
}
