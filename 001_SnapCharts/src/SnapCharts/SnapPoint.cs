using UnityEngine;

namespace SnapCharts
{
  public struct SnapPoint :  System.IComparable<SnapPoint>
  {
    public Vector2 coords;
    public Color32 color;

    /// <summary>
    /// Compares x only, so points sharing an x are equal whatever their y or color.
    /// </summary>
    public int CompareTo(SnapPoint p)
    {
      return coords.x.CompareTo(p.coords.x);
    }
  }
}
