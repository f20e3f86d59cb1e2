/*
 * Compares a SpatialGridList circle query against Physics2D.OverlapCircleNonAlloc on the same
 * scattered objects. Start spawns objCount copies of objPrefab, then loops forever, running one
 * benchmark per frame. Each pass rebuilds the grid, draws it and the query circle, and times
 * loopCount grid queries at the origin. It then yields, times the same number of physics queries,
 * and logs both counts and times.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using DebugPlus = VeldeNia.Common.DebugPlus;


class SpatialBenchmarks : MonoBehaviour {
    [SerializeField] GameObject objPrefab;

    [SerializeField] int objCount;

    [SerializeField] float spreadRadius = 80.0f;

    [SerializeField] float queryRadius = 10.0f;

    [SerializeField] float gridCellSize = 4.0f;

    [SerializeField] int loopCount = 10;

    private IEnumerator Start() {
        var allObjs = new List<GameObject>();
        // The fixed seed 0 gives the same layout on each run, and positions fill the square from
        // -spreadRadius to +spreadRadius on both axes, not a disc.
        var rng = new System.Random(0);
        for(int iObj=0; iObj<objCount; ++iObj) {
            var gobj = GameObject.Instantiate(objPrefab);
            gobj.transform.parent = transform;
            var pos = new Vector2((float)rng.NextDouble()*2-1,(float)rng.NextDouble()*2-1) * spreadRadius;
            gobj.transform.position = pos;
            allObjs.Add(gobj);
        }

        Destroy(objPrefab);

        while(true) {
            yield return null;

            DebugPlus.DrawCircle(Vector3.zero, queryRadius, Color.green);

            var grid = new SpatialGridList<GameObject>(gridCellSize, spreadRadius, Vector2.zero);
            foreach(var gobj in allObjs) {
                grid.Add(gobj, gobj.transform.position);
            }
            grid.DebugDraw(Color.blue);

            // The stopwatch covers only the query loop, not the grid rebuild above. The result
            // list is cleared each iteration, so the logged count comes from the last query.
            var gridStopwatch = System.Diagnostics.Stopwatch.StartNew();
            var gridResult = new List<GameObject>();
            for(int iLoop=0; iLoop<loopCount; ++iLoop) {
                gridResult.Clear();
                grid.QueryCircle(Vector2.zero, queryRadius, ref gridResult);
            }
            gridStopwatch.Stop();
            Debug.Log("grid found: "+gridResult.Count+" in "+gridStopwatch.Elapsed);

            yield return null;

            // Sized above the grid's count so the non-alloc call, which stores at most the array
            // length, can report more hits than the grid did; for example, 5 grid hits give a
            // 12-slot array.
            var physResult = new Collider2D[(gridResult.Count+1)*2];
            int total = 0;
            var physStopwatch = System.Diagnostics.Stopwatch.StartNew();
            for(int iLoop=0; iLoop<loopCount; ++iLoop) {
                total = Physics2D.OverlapCircleNonAlloc(Vector2.zero, queryRadius, physResult);
            }
            physStopwatch.Stop();
            Debug.Log("phys found: "+total+" in "+physStopwatch.Elapsed);
        }
    }
}
