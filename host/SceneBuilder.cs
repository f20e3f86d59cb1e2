// The first scene, as the Unity project had it: the project's layers, the prefabs that
// InitLoadingSequence's fields name (plain GameObjects with the game's components and blank art),
// and the root object with InitLoadingSequence. The host and the tests share this file.
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using PathologicalGames;
using UnityEngine;

public static class SceneBuilder
{
    /// <summary>The project's user layers, from layer 8 on, by the names StaticLayers looks up.</summary>
    static readonly string[] UserLayers =
    {
        "tk2dUI", "Distortion", "Terrain", "GreenTeam", "Human", "AI", "HitHuman", "HitAI", "Wall",
        "Human_Server", "AI_Server", "HitHuman_Server", "HitAI_Server", "Wall_Server",
        "Human_Mirror", "AI_Mirror", "HitHuman_Mirror", "HitAI_Mirror", "Wall_Mirror",
    };

    /// <summary>The pools the game looks up by name.</summary>
    static readonly string[] PoolNames =
    {
        "AmbientEffects", "ClassPortraits", "ClientOnly", "Clouds", "Ground", "Items", "PFX", "Planes",
        "PortraitParts", "Trails", "UI", "Units", "Walls",
    };

    static Transform s_Prefabs;

    /// <summary>Builds the scene; its root stays asleep until it is activated (the host does, and
    /// InitLoadingSequence's Awake queues the loading steps).</summary>
    public static InitLoadingSequence BuildFirstScene()
    {
        var root = new GameObject("InitLoadingSequence");
        root.SetActive(false);
        var init = root.AddComponent<InitLoadingSequence>();
        init.ScriptsPrefab = ScriptsPrefab();
        init.ConfigPrefab = Prefab("Config", typeof(GameConfigMenu));
        init.ControlsPrefab = Prefab("Controls", typeof(InputManager));
        init.UICameraPrefab = Prefab("UICamera", typeof(Camera), typeof(PlayerHud));
        init.VisualPoolsPrefab = VisualPoolsPrefab("VisualPools");
        init.VisualPoolsMinimalPrefab = VisualPoolsPrefab("VisualPoolsMinimal");
        init.MasterAudioPrefab = Prefab("MasterAudio", typeof(MasterAudio));
        init.PlaylistControllerPrefab = Prefab("PlaylistController", typeof(PlaylistController));
        init.AdditionalClientPrefabs = new List<GameObject>();
        return init;
    }

    /// <summary>The Scripts prefab: the server, the client and the services beside them.</summary>
    public static GameObject ScriptsPrefab()
    {
        var scripts = Prefab("Scripts");
        var client = Child(scripts, "GameClient", typeof(GameClient)).GetComponent<GameClient>();
        client.MeshAssets = ScriptableObject.CreateInstance<MeshAssetContainer>();
        client.TextureAssets = ScriptableObject.CreateInstance<TextureAssetContainer>();
        Child(scripts, "GameServer", typeof(GameServer));
        Child(scripts, "QuestManager", typeof(QuestManager));
        Child(scripts, "SetupLogWatcher", typeof(SetupLogWatcher));
        Child(scripts, "LogWatcher", typeof(LogWatcher));
        Child(scripts, "ChatManager", typeof(ChatManager));
        Child(scripts, "AbuseReporter", typeof(AbuseReporter));
        return scripts;
    }

    static GameObject VisualPoolsPrefab(string name)
    {
        var pools = Prefab(name);
        foreach (var pool in PoolNames)
            Child(pools, pool, typeof(SpawnPool));
        return pools;
    }

    /// <summary>Defines the project's layers, once.</summary>
    public static void DefineLayers()
    {
        for (int i = 0; i < UserLayers.Length; i++)
            LayerMask.SetLayerName(8 + i, UserLayers[i]);
    }

    /// <summary>A prefab: kept under an inactive holder, so it sleeps until it is instantiated.</summary>
    static GameObject Prefab(string name, params System.Type[] components)
    {
        if (s_Prefabs == null)
        {
            DefineLayers();
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            s_Prefabs = holder.transform;
        }
        return Child(s_Prefabs.gameObject, name, components);
    }

    static GameObject Child(GameObject parent, string name, params System.Type[] components)
    {
        // parented first: a component added under the inactive holder doesn't wake
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (var component in components)
            go.AddComponent(component);
        return go;
    }
}
