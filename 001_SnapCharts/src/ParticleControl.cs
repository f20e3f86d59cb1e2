/*
 * Turns particle emission on while the inherited Amount is above EnableEmissionAt and off
 * otherwise, acting only when that state flips. With awakeOnEnable, the particle GameObject is
 * deactivated and reactivated on each switch-on to restart it.
 */
using UnityEngine;
using VeldeNia.Common;
using PathologicalGames;
using DarkConfig;

public class ParticleControl : EffectControl
{
    public ParticleSystem Particles;
    public float EnableEmissionAt = 0.8f;
    public bool awakeOnEnable = false;

    /// <summary>
    /// Starting true means an initial Amount at or below the threshold, including exactly 0.8,
    /// disables emission on the first Update.
    /// </summary>
    public bool prevEnabled = true;

    // Use this for initialization
    void Awake()
    {
        if (Particles == null)
        {
            Particles = GetComponent<ParticleSystem>();
        }

        if (Particles == null)
        {
            return;
        }
    }

    protected override void Update()
    {
        base.Update();
        if (Particles == null)
        {
            return;
        }
        var enabled = Amount > EnableEmissionAt;
        if (enabled != prevEnabled)
        {
            var emit = Particles.emission;
            emit.enabled = enabled;
            if (awakeOnEnable)
            {
                if (enabled)
                {
                    Particles.gameObject.SetActive(false);
                    Particles.gameObject.SetActive(true);
                }
            }
            prevEnabled = enabled;
        }
    }
}
