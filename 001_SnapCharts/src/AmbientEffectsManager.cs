/*
 * Keeps one pooled ambient particle effect attached to the main camera, picked from the config of
 * the territory under the player. Each prefab is spawned once and kept in runningEffects; a
 * territory change only switches components and emission on or off, and the active effect eases
 * toward its configured local position. Everything is despawned when the client starts joining a
 * server, and nothing runs when rendering is off or in headless autopilot.
 */
using System.Collections.Generic;
using PathologicalGames;
using VeldeNia.Common;
using UnityEngine;

using ParticleSystem = UnityEngine.ParticleSystem;

// THIS SCRIPT SHOULD ONLY RENDER THINGS.
public class AmbientEffectsManager : MonoBehaviour
{
    private SpawnPool pool;
    private string currentlyActiveEffect;
    /// <summary>
    /// Prefab name to spawned instance; a name is spawned again only after ClearRunningEffects.
    /// </summary>
    private Dictionary<string, Transform> runningEffects = new Dictionary<string, Transform>();

    private TerritoryTileConfigContainer territoryConfig;

    private TerritoryTileConfig.AmbientFXConfig defaultFXConfig = new TerritoryTileConfig.AmbientFXConfig()
    {
        prefab = null,
        position = Vector3.zero
    };

    /// <summary>
    /// Velocity for SmoothDamp, reset whenever the active effect changes.
    /// </summary>
    Vector3 vel;

    void Start()
    {
        if ( !GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless ) { return; }

        pool = PoolManager.Pools["AmbientEffects"];
        territoryConfig = SBConfig.Instance.GetTerritoryConfigs();

        // Dump all events when connecting to a new server
        GameClient.Instance.StateChanged -= OnClientStateChanged;
        GameClient.Instance.StateChanged += OnClientStateChanged;
    }

    void OnClientStateChanged( GameClient.ClientUIStateEnum state )
    {
        if ( state == GameClient.ClientUIStateEnum.JoiningServer )
        {
            Jot.Out( "Clearing ambient effects" );
            ClearRunningEffects();
        }
    }

    void Update()
    {
        if ( !GlobalConfig.doesRender || CommandLine.IsAutopilotHeadless ) { return; }

        var currentTerritory = LUTManager.GetTerritoryNameUnderPlayer();
        // A null fallback makes an unknown territory name resolve to the default territory config.
        var territoryConfig = this.territoryConfig.Get( currentTerritory ?? "default", null );

        var ambientFX = territoryConfig.ambientFX ?? defaultFXConfig;
        // An empty prefab string counts as null, so it matches the no-effect state.
        if ( string.IsNullOrEmpty( ambientFX.prefab ) ) { ambientFX.prefab = null; }

        if ( ambientFX.prefab != currentlyActiveEffect )
        {
            currentlyActiveEffect = ambientFX.prefab;
            if ( currentlyActiveEffect != null )
            {
                if ( !runningEffects.ContainsKey( currentlyActiveEffect ) )
                {
                    var mainCamera = Camera.main.transform;

                    var fxPrefab = pool.prefabs[currentlyActiveEffect];

                    Transform fxTransform = pool.Spawn( fxPrefab, mainCamera );
                    fxTransform.localPosition = ambientFX.position;
                    fxTransform.rotation = fxPrefab.rotation;	//note this must be done after parenting.
                    runningEffects[ currentlyActiveEffect ] = fxTransform;
                }

                vel = Vector3.zero;
                MakeEnabled( runningEffects[ currentlyActiveEffect ], true );
            }

            // Other effects are disabled, not despawned, so returning to their territory reuses
            // them.
            foreach ( var pair in runningEffects )
            {
                if ( pair.Key == currentlyActiveEffect )
                {
                    continue;
                }

                MakeEnabled( pair.Value, false );
            }
        }

        if ( currentlyActiveEffect != null && ambientFX != null && runningEffects.ContainsKey( currentlyActiveEffect ) )
        {
            // smoothly move to the position over 1 second
            var fxTransform = runningEffects[ currentlyActiveEffect ];
            var ideal = Vector3.SmoothDamp( fxTransform.localPosition, ambientFX.position, ref vel, 1.0f );

            if ( ambientFX.isFixedZ )
            {
                // Sets local z so the effect's world z equals the configured z, given a parent
                // with no rotation or scale.
                ideal.z = ambientFX.position.z - fxTransform.parent.position.z;
            }

            fxTransform.localPosition = ideal;
        }
    }

    void MakeEnabled( Transform fx, bool isEnabled )
    {
        s_tmpMonoBehaviours.Clear();
        fx.GetComponentsInChildrenBFS( s_tmpMonoBehaviours );
        for ( int i = 0; i < s_tmpMonoBehaviours.Count; ++i )
        {
            s_tmpMonoBehaviours[ i ].enabled = isEnabled;
        }

        s_tmpParticleSystems.Clear();
        fx.GetComponentsInChildrenBFS( s_tmpParticleSystems );
        for ( int i = 0; i < s_tmpParticleSystems.Count; ++i )
        {
            // The emission module is a struct, but setting enabled on it still updates its
            // particle system.
            var emission = s_tmpParticleSystems[ i ].emission;
            emission.enabled = isEnabled;
        }
    }

    void ClearRunningEffects()
    {
        foreach ( var kvp in runningEffects )
        {
            // Re-enabled before despawning so an instance the pool hands out again is not left
            // switched off.
            MakeEnabled( kvp.Value, true );
            pool.Despawn( kvp.Value );
        }
        runningEffects.Clear();
        // Clearing the active name makes the next Update see a change and spawn the current effect
        // again.
        currentlyActiveEffect = null;
    }

    static List<MonoBehaviour> s_tmpMonoBehaviours = new List<MonoBehaviour>();
    static List<ParticleSystem> s_tmpParticleSystems = new List<ParticleSystem>();
}
