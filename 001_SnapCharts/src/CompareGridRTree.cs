/*
 * Moves ObjectCount prefab copies inside Area toward random destinations and keeps a spatial grid
 * list in step with them, keyed by rounded XZ points. Each frame it then runs a square query and a
 * circle query of QueryRadius around a random set of distinct objects, so the grid's update and
 * query costs can be watched together.
 */
using System.Collections.Generic;

using UnityEngine;

using VeldeNia.Common;

public class CompareGridRTree
    : MonoBehaviour
{
    public int ObjectCount = 500;
    public int QueryCountPerFrame = 50;
    public float QueryRadius = 5f;
    public float Speed;
    public GameObject Prefab;
    public Bounds Area;

    List<GameObject> objs = new List<GameObject>();
    List<Vector3> destinations = new List<Vector3>();

    public int RtreeMaxExtries = 9;

    public float GridCellSize = 2f;
    public float GridWorldRadius = 20f;
    public Vector2 GridCenter = new Vector2(0f, 0f);
    SpatialGridList<GameObject> gridList;

    HashSet<GameObject> randomSelection = new HashSet<GameObject>();

    List<GameObject> result = new List<GameObject>();

    void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireCube(Area.center, Area.size);
    }
    
    Point PointFrom(Vector3 pos)
    {
        // Y is dropped and x and z are rounded, so (2.6, 5, -1.4) maps to the point (3, -1).
        return new Point(Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.z));
    }

    void Start()
    {
        // The grid is built before any object is added to it.
        gridList = new SpatialGridList<GameObject>(GridCellSize, GridWorldRadius, GridCenter);

        for(int i = 0; i < ObjectCount; ++i)
        {
            GameObject go = (GameObject) Instantiate(Prefab);
            objs.Add(go);
            go.transform.position = RandomInArea(Area);
            destinations.Add(RandomInArea(Area));

            // Each object is registered at the point of its starting position.
            gridList.Add(go, PointFrom(go.transform.position));
        }
    }

    Vector3 RandomInArea(Bounds area) {
        Vector3 min = area.min;
        return new Vector3(Mathf.Lerp(min.x, area.max.x, UnityEngine.Random.value), Mathf.Lerp(area.min.y, area.max.y, UnityEngine.Random.value), Mathf.Lerp(area.min.z, area.max.z, UnityEngine.Random.value));
    }

    void Update()
    {
        for(int i = 0; i < objs.Count; ++i) {
            GameObject go = objs[i];
            Vector3 pos = go.transform.position;
            Vector3 dest = destinations[i];

            // MoveTowards never overshoots, so an object stops exactly on its destination.
            Vector3 newpos = Vector3.MoveTowards(pos, dest, Speed * Time.deltaTime);
            go.transform.position = newpos;

            // An object that didn't move, because it arrived or Speed is 0, gets a new
            // destination.
            if (Vector3.Distance(pos, newpos) < float.Epsilon) {
                destinations[i] = RandomInArea(Area);
            }

            Point oldp = PointFrom(pos);
            Point newp = PointFrom(newpos);
            // The grid is told about the move every frame, with the old and new points, even when
            // both round to the same point.
            gridList.Move(go, oldp, newp);
        }

        randomSelection.Clear();
        // The count is capped at the object count, because the selection holds only distinct
        // objects and could never grow past it.
        while(randomSelection.Count < Mathf.Min(QueryCountPerFrame, objs.Count)) {
            var go = RandomPlus.Choose(objs);
            if (!randomSelection.Contains(go)) {
                randomSelection.Add(go);
            }
        }

        foreach(var go in randomSelection) {
            Vector3 pos = go.transform.position;
            // The result list is cleared before each query. Both queries are centred on the
            // object's rounded grid point.
            result.Clear(); gridList.QuerySquare(PointFrom(pos).ToVector3(), QueryRadius, ref result, int.MaxValue);
            result.Clear(); gridList.QueryCircle(PointFrom(pos).ToVector3(), QueryRadius, ref result, int.MaxValue);
        }
    }
}
