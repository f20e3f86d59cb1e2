using UnityEngine;

namespace SnapCharts
{
  /// <summary>
  /// Full-width band at data value y, appended as one quad after the bars.
  /// </summary>
  public struct HorizontalLine : SnapFeature
  {
    public float y;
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

      // InverseLerp clamps, so a y outside the axis draws at the top or bottom edge.
      float n = Mathf.InverseLerp(axisMin.y, axisMax.y, y);

      float y1 = (min.y + n * (max.y - min.y));
      // The thickness is a fraction of mesh height, e.g. 0.02 of 100 is 2 units, centered on y1.
      // It is not clamped, so a line on an edge overhangs the mesh by half.
      float th = thicknessPct * (max.y - min.y);

      verts[vertOffset] = new Vector3(min.x, y1 - th / 2f, 0f);
      verts[vertOffset + 1] = new Vector3(max.x, y1 - th / 2f, 0f);
      verts[vertOffset + 2] = new Vector3(max.x, y1 + th / 2f, 0f);
      verts[vertOffset + 3] = new Vector3(min.x, y1 + th / 2f, 0f);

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
