using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;

namespace SnapCharts
{
  public class SnapChart
  {
    /// <summary>
    /// This buffer is shared by all calls, so RenderBarChart must not be re-entered.
    /// </summary>
    private static List<SnapPoint> s_converted = new List<SnapPoint>(200);

    public static void RenderBarChart(
      Transform parent,
      BarChartConfig config,
      IList<SnapPoint> pts,
      Mesh mesh,
      List<SnapFeature> features)
    {
      var min = config.meshRect.min;
      var max = config.meshRect.max;
      var axisMin = config.axisRect.min;
      var axisMax = config.axisRect.max;

      // Convert points from data space to normalized space based on the axis rect
      // and then into mesh space according to the mesh rect
      s_converted.Clear();

      for (int i = 0; i < pts.Count; i++)
      {
        Vector2 p = new Vector2(
          Mathf.InverseLerp(axisMin.x, axisMax.x, pts[i].coords.x),
          Mathf.InverseLerp(axisMin.y, axisMax.y, pts[i].coords.y));

        // InverseLerp clamps, so points at or left of the axis minimum become 0 and get no bar.
        if (p.x <= 0f || p.x > 1f)
        {
          continue;
        }

        // Adjust to mesh rect
        p = p.MulPointwise(max - min) + min;

        s_converted.Add(new SnapPoint
        {
          coords = p,
          color = pts[i].color
        });
      }

      // barPaddingPct is a fraction, e.g. 0.01 of a 300-wide mesh leaves a 3-unit gap.
      float paddingSpace = config.barPaddingPct * (max.x - min.x);

      // Counts are summed before the arrays are fetched so that bars and features share one set of
      // arrays.
      int numVerts = s_converted.Count * 4;
      int numTris = s_converted.Count * 6;

      for (int i = 0; i < features.Count; i++)
      {
        numVerts += features[i].NumVertices;
        numTris += features[i].NumTris;
      }

      var meshVerts = StaticArrayPool.Get<Vector3>(numVerts);
      var meshTris = StaticArrayPool.Get<int>(numTris);
      var meshUVs = StaticArrayPool.Get<Vector2>(numVerts);
      var meshColors = StaticArrayPool.Get<Color32>(numVerts);

      for (int i = 0; i < s_converted.Count; i++)
      {
        var p = s_converted[i].coords;

        float xLeft = 0;
        float xRight = 0;

        // Each bar runs from the previous point's x (plus padding) to its own x. Points must
        // therefore be in ascending x order.
        if (i == 0)
        {
          xLeft = min.x;
        }
        else
        {
          var p2 = s_converted[i - 1];
          xLeft = Mathf.Max(p2.coords.x + paddingSpace, min.x);
        }
        xRight = p.x;

        float yTop = Mathf.Min(p.y, max.y);

        meshVerts[i * 4 + 0] = new Vector3(xLeft, min.y, 0);
        meshVerts[i * 4 + 1] = new Vector3(xRight, min.y, 0);
        meshVerts[i * 4 + 2] = new Vector3(xRight, yTop, 0);
        meshVerts[i * 4 + 3] = new Vector3(xLeft, yTop, 0);


        meshUVs[i * 4 + 0] = new Vector2(0f, 0f);
        meshUVs[i * 4 + 1] = new Vector2(1f, 0f);
        meshUVs[i * 4 + 2] = new Vector2(1f, 1f);
        meshUVs[i * 4 + 3] = new Vector2(0f, 1f);

        Color32 col = s_converted[i].color;

        meshColors[i * 4 + 0] = col;
        meshColors[i * 4 + 1] = col;
        meshColors[i * 4 + 2] = col;
        meshColors[i * 4 + 3] = col;

        // All quads wind clockwise so that they face the same side.
        meshTris[i * 6 + 0] = i * 4 + 0; // BL
        meshTris[i * 6 + 1] = i * 4 + 3; // TL
        meshTris[i * 6 + 2] = i * 4 + 1; // BR

        meshTris[i * 6 + 3] = i * 4 + 1; // BR
        meshTris[i * 6 + 4] = i * 4 + 3; // TL
        meshTris[i * 6 + 5] = i * 4 + 2; // TR
      }

      // Features are packed after the bars. UV and color indices use the vertex offset because the
      // arrays run in parallel.
      int vertsOffset = s_converted.Count * 4;
      int trisOffset = s_converted.Count * 6;

      for (int i = 0; i < features.Count; i++)
      {
        features[i].Render(
          parent,
          config,
          meshVerts, vertsOffset,
          meshTris, trisOffset,
          meshUVs, vertsOffset,
          meshColors, vertsOffset
        );

        vertsOffset += features[i].NumVertices;
        trisOffset += features[i].NumTris;
      }

      // Clearing first prevents old triangles from indexing past a shorter new vertex array.
      mesh.Clear();
      mesh.vertices = meshVerts;
      mesh.triangles = meshTris;
      mesh.uv = meshUVs;
      mesh.colors32 = meshColors;
      // Bounds must follow the new vertices, or the mesh can be culled wrongly.
      mesh.RecalculateBounds();
    }
  }
}
