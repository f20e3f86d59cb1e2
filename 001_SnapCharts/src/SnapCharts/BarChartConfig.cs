using UnityEngine;

namespace SnapCharts
{
  public class BarChartConfig
  {
    public Rect meshRect;
    public Rect axisRect;
    public float barPaddingPct;

    /// <summary>
    /// meshRect comes from the RectTransform's local rect, in mesh units.
    /// </summary>
    public void SetFromRectTransform(RectTransform t)
    {
      meshRect = t.rect;
    }
  }
}
