/*
 * Every secondsPerSpawn seconds, spawns each prefab once from the named pool at a random point
 * within spawnRadius, parented here.
 */
using PathologicalGames;
using UnityEngine;

public class PrefabSpawner : MonoBehaviour{
  public GameObject[] prefabs;
  public string pool;
  public float spawnRadius;
  public float secondsPerSpawn;

  float lastSpawnTime;

  void Awake(){
    // Starting the timer here delays the first spawn by a full interval.
    lastSpawnTime = Time.time;
  }

  void Update(){
    if(Time.time - lastSpawnTime > secondsPerSpawn){
      for(int i=0;i<prefabs.Length;i++){
        var outPos = transform.position + Random.insideUnitSphere * spawnRadius;
        PoolManager.Pools[pool].Spawn(prefabs[i], outPos, Quaternion.identity, transform);
      }

      lastSpawnTime = Time.time;
    }
  }
}
