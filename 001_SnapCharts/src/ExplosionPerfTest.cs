using UnityEngine;
using System;
using VeldeNia.Common;

public class ExplosionPerfTest : MonoBehaviour
{
    public Transform[] explosionPrefabs;
    /// <summary>
    /// Explosions per second; zero makes the interval infinite, so nothing spawns.
    /// </summary>
    float numExplosions;
    int prefabIdx;
    float elapsedSinceLastSpawn;

    // Strings are used so that TextInputs in the inspector don't die when you type in empty strings that can't be parsed into int.
    string numExplosionsField = "1";
    string prefabIdxField = "0";

    void Start()
    {
        // Requires the main camera to carry PostprocessingEffect, otherwise Start throws.
        var mat = Camera.main.GetComponent<PostprocessingEffect>().MatUsed;
        mat.SetColor("_OverlayColor", new Color(0.5f, 0.5f, 0.5f, 1f)); // Alter this for a more eye-searing white flash.
        mat.SetColor("_MultiplyColor", Color.white); // Multiply, Overlay, and Overlay Blend colors all do the same thing without needing to worry about blending modes.
    }

    void OnGUI()
    {
        GUILayout.BeginArea(new Rect(0f, 0f, 300f, 30f));
        GUILayout.BeginHorizontal();

        numExplosionsField = GUILayout.TextField(numExplosionsField);
        float tempNumExplosions = numExplosions;
        if (float.TryParse(numExplosionsField, out tempNumExplosions) && tempNumExplosions != numExplosions)
        {
            numExplosions = tempNumExplosions;
        }

        GUILayout.Label("Prefab:");
        prefabIdxField = GUILayout.TextField(prefabIdxField);
        int tempPrefabIdx = prefabIdx;
        if (int.TryParse(prefabIdxField, out tempPrefabIdx) && tempPrefabIdx != prefabIdx)
        {
            prefabIdx = tempPrefabIdx;
        }
        // Wrapped every frame, so a negative entry stays negative and would fail indexing.
        prefabIdx %= explosionPrefabs.Length;

        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    void Update()
    {
        // Requires a pool registered as "PFX" before the first Update.
        PathologicalGames.SpawnPool spawnPool = PathologicalGames.PoolManager.Pools["PFX"];
        float timePerExplosion = 1f / numExplosions;
        elapsedSinceLastSpawn += Time.deltaTime;
        // Catches up on all spawns owed this frame, so a rate of 100 at 20 ms frames gives about 2
        // per frame.
        while (timePerExplosion > 0f && elapsedSinceLastSpawn > timePerExplosion)
        {
            elapsedSinceLastSpawn -= timePerExplosion;
            // Random spin is around the forward axis and applied on top of the prefab's own
            // rotation; spawns land within 4 units.
            spawnPool.Spawn(explosionPrefabs[prefabIdx], transform.position + UnityEngine.Random.insideUnitCircle.XYZ() * 4f, Quaternion.AngleAxis(UnityEngine.Random.value * 360f, Vector3.forward) * explosionPrefabs[prefabIdx].rotation);
        }
    }
}
