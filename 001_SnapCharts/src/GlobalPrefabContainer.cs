using UnityEngine;

/// <summary>
/// The prefabs that entities are spawned from. An entity's prefab is sent over the network as its
/// index in prefabTable, so the table is the same on server and client.
/// </summary>
public class GlobalPrefabContainer : MonoBehaviour
{
    public static GlobalPrefabContainer Instance { get; private set; }

    public GameObject[] prefabTable = new GameObject[0];
    /// <summary>The prefabs used for a player's plane and for an entity with no prefab of its own.</summary>
    public int playerPlanePrefabIndex;
    public int genericPrefabIndex;
    /// <summary>Marks a spawning territory when its debug view is on.</summary>
    public GameObject spawnTerritoryPrefab;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>The first prefab of that name, or null.</summary>
    public GameObject getPrefabByName(string name)
    {
        foreach (var prefab in prefabTable)
        {
            if (prefab != null && prefab.name == name)
                return prefab;
        }
        return null;
    }

    /// <summary>The prefab's index in prefabTable, or -1.</summary>
    public int getPrefabIndexByGameObject(GameObject prefab)
    {
        for (int i = 0; i < prefabTable.Length; i++)
        {
            if (prefabTable[i] == prefab)
                return i;
        }
        return -1;
    }
}
