/*
 * Scales the start size of every child particle system with this object's local scale. Awake
 * records each system's constant start size. OnSpawned, also run from Start, multiplies that size
 * by the curve value at the magnitude of the XY() vector of localScale.
 */
using UnityEngine;
using VeldeNia.Common;
using PathologicalGames;
using DarkConfig;

public class ParticleScaleForwarder : MonoBehaviour
{
    private ParticleSystem[] m_systems;
    private float[] m_baseStartSizes;

    /// <summary>
    /// The default curve is the identity on 0 to 50, so a magnitude of 2 doubles each base size.
    /// </summary>
    public AnimationCurve ScaleToParticleSize = AnimationCurve.Linear(0, 0, 50, 50);

    private void Awake()
    {
        m_systems = GetComponentsInChildren<ParticleSystem>();
        m_baseStartSizes = new float[m_systems.Length];
        for (int i = 0; i < m_systems.Length; ++i)
        {
            m_baseStartSizes[i] = m_systems[i].main.startSize.constant;
        }
    }

    void Start()
    {
        OnSpawned();
    }

    void OnSpawned()
    {
        var scale = ScaleToParticleSize.Evaluate(transform.localScale.XY().magnitude);

        for(int i =0;i<m_systems.Length;++i)
        {
            var main = m_systems[i].main;
            main.startSize = m_baseStartSizes[i] * scale;
        }
    }
}
