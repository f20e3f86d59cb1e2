/*
 * Places a square grid of copies of one child prefab, as instantiated objects by default or, with
 * DrawMesh checked, as a mesh drawn each frame without objects, so the two ways of showing many
 * meshes can be compared. An on-screen bar edits the count, the prefab index and the mode, and
 * each change triggers Refresh, which clears the old copies and rebuilds. Awake gathers the
 * prefabs before its own Refresh. OnEnable follows it on the first enable, so startup builds the
 * grid twice and keeps the second build.
 */
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

public class MeshPerfTest : MonoBehaviour
{
    public int prefabIdx;
    public bool doDrawMeshes;

    public GameObject[] prefabs;
    public string numInstancesField = "1"; // Strings are used so that TextInputs in the inspector don't die when you type in empty strings that can't be parsed into int.
    public int numInstances = 1;
    public string prefabIdxField = "0";

    public Vector2 area = new Vector2(2f, 1f);

    public List<GameObject> spawned = new List<GameObject>();

    void Awake()
    {
        // Our prefabs are the immediate children of our GameObject, which makes finding them easy.

        prefabs = new GameObject[transform.childCount];
        int i = 0;
        // Prefabs are the direct children in transform order.
        foreach(Transform child in transform)
        {
            prefabs[i] = child.gameObject;
            ++i;
        }

        Refresh();
    }

    void OnEnable()
    {
        Refresh();
    }

    void OnGUI()
    {
        GUILayout.BeginArea(new Rect(0f, 0f, 400f, 30f));
        GUILayout.BeginHorizontal();

        GUILayout.Label("Instances:");
        numInstancesField = GUILayout.TextField(numInstancesField);
        int tempNumInstances = numInstances;
        // Unparsable or unchanged text leaves the count and the grid alone.
        if (int.TryParse(numInstancesField, out tempNumInstances) && tempNumInstances != numInstances)
        {
            numInstances = tempNumInstances;
            Refresh();
        }

        GUILayout.Label("Prefab Index:");
        prefabIdxField = GUILayout.TextField(prefabIdxField);
        int tempPrefabIdx = prefabIdx;
        if (int.TryParse(prefabIdxField, out tempPrefabIdx) && tempPrefabIdx != prefabIdx)
        {
            prefabIdx = tempPrefabIdx;
            // The index wraps around the prefab count, so 4 with 3 prefabs becomes 1.
            prefabIdx %= prefabs.Length;
            Refresh();
        }

        bool tempDoDrawMeshes = GUILayout.Toggle(doDrawMeshes, "DrawMesh");
        if (tempDoDrawMeshes != doDrawMeshes)
        {
            doDrawMeshes = tempDoDrawMeshes;
            Refresh();
        }

        GUILayout.EndHorizontal();
        GUILayout.EndArea();
    }

    void Update()
    {
        if (!doDrawMeshes)
        {
            // Only use DrawMesh in this test script. The robot will be spawned using normal methods.
            return;
        }

        GameObject prefab = prefabs[prefabIdx];
        Mesh mesh = prefab.GetComponentInChildren<MeshFilter>().sharedMesh;
        // Drawing uses the mesh and the first material found under the prefab.
        Material material = prefab.GetComponentInChildren<MeshRenderer>().materials[0];
        // The count rounds to a square side: 20 gives round(4.47) = 4, so 16 meshes are drawn.
        int sqrt = Mathf.RoundToInt(Mathf.Sqrt(numInstances));

        for (int i = 0; i < sqrt; i++)
        {
            for (int j = 0; j < sqrt; j++)
            {
                // Step is width over side, starting at minus half the width: a width of 2 and a
                // side of 2 give x of -1 and 0.
                Vector3 pos = new Vector3(i * (area.x / sqrt) - (area.x / 2), 0f, j * (area.y / sqrt) - (area.y / 2));
                Graphics.DrawMesh(mesh, pos, Quaternion.identity, material, 0);
            }
        }
    }

    public void Refresh()
    {
        Jot.Out("Refresh");

        // Old copies go first, so switching to DrawMesh mode leaves no objects behind.
        foreach (GameObject g in spawned)
        {
            Destroy(g);
        }

        spawned.Clear();

        if (!doDrawMeshes)
        {

            // The prefab is looked up by index here, with no check of the prefab count beforehand.
            GameObject prefab = prefabs[prefabIdx];
            if (prefab == null)
            {
                return;
            }

            int sqrt = Mathf.RoundToInt(Mathf.Sqrt(numInstances));

            for (int x = 0; x < sqrt; x++)
            {
                for (int y = 0; y < sqrt; y++)
                {
                    Vector3 pos = new Vector3(x * (area.x / sqrt) - (area.x / 2), 0f, y * (area.y / sqrt) - (area.y / 2));
                    GameObject g = Instantiate(prefab, pos, Quaternion.identity);
                    // Copies take the source's active state on Instantiate, so they are activated
                    // here.
                    g.SetActive(true);
                    spawned.Add(g);
                }
            }
        }
    }
}
