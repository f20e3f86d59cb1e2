using UnityEngine;

namespace SnapCharts
{
  /// <summary>
  /// Full-height band at data value x, appended as one quad after the bars.
  /// </summary>
  public struct VerticalLine : SnapFeature
  {
    public float x;
    public float thicknessPct;
    public Color32 color;

    public int NumVertices { get { return 4; } }
    public int NumTris { get { return 6; } }

    public void Render(
      Transform parent,
      BarChartConfig config,
      Vector3[] verts,
      int vertOffset,
      int[] tris,
      int trisOffset,
      Vector2[] uvs,
      int uvsOffset,
      Color32[] colors,
      int colorsOffset)
    {
      var min = config.meshRect.min;
      var max = config.meshRect.max;
      var axisMin = config.axisRect.min;
      var axisMax = config.axisRect.max;

      // InverseLerp clamps, so an x outside the axis draws at the left or right edge.
      float n = Mathf.InverseLerp(axisMin.x, axisMax.x, x);

      float x1 = (min.x + n * (max.x - min.x));
      // The thickness is a fraction of mesh width, e.g. 0.01 of 300 is 3 units, centered on x1.
      float th = thicknessPct * (max.x - min.x);

      // Clamping keeps the band inside the mesh, so a line on an edge shows at half width.
      verts[vertOffset] = new Vector3(Mathf.Clamp(x1 - th / 2f, min.x, max.x), min.y, 0f);
      verts[vertOffset + 1] = new Vector3(Mathf.Clamp(x1 + th / 2f, min.x, max.x), min.y, 0f);
      verts[vertOffset + 2] = new Vector3(Mathf.Clamp(x1 + th / 2f, min.x, max.x), max.y, 0f);
      verts[vertOffset + 3] = new Vector3(Mathf.Clamp(x1 - th / 2f, min.x, max.x), max.y, 0f);

      tris[trisOffset] = vertOffset;
      tris[trisOffset + 1] = vertOffset + 3;
      tris[trisOffset + 2] = vertOffset + 2;

      tris[trisOffset + 3] = vertOffset + 1;
      tris[trisOffset + 4] = vertOffset;
      tris[trisOffset + 5] = vertOffset + 2;

      uvs[uvsOffset] = new Vector2(0f, 0f);
      uvs[uvsOffset + 1] = new Vector2(1f, 0f);
      uvs[uvsOffset + 2] = new Vector2(1f, 1f);
      uvs[uvsOffset + 3] = new Vector2(0f, 1f);

      colors[colorsOffset] = color;
      colors[colorsOffset + 1] = color;
      colors[colorsOffset + 2] = color;
      colors[colorsOffset + 3] = color;
    }
  }
}
