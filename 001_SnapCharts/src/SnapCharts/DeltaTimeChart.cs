using SnapCharts;
using System.Collections.Generic;
using UnityEngine;

namespace SnapCharts
{
  public class DeltaTimeChart : MonoBehaviour
  {
    public Transform textPrefab;

    private Mesh mesh;
    private SnapText peak;

    private int frameCount;
    private List<SnapPoint> pts = new List<SnapPoint>();
    private BarChartConfig config;

    private List<SnapFeature> features = new List<SnapFeature>();

    public float targetFPS = 60f;

    private void Awake()
    {
      mesh = GetComponent<MeshFilter>().mesh;
      config = new BarChartConfig();
    }

    private void Update()
    {
      using (var o = AnomalyScript.Detector.Block("DeltaTimeChart.Update"))
      {
        frameCount++;

        var dt = Time.deltaTime;
        // Color is white at exactly the target frame time and full red at twice it. At 60 FPS, dt
        // 1/60 gives t 0 and 2/60 gives t 1, and Lerp clamps beyond that.
        var pt = new SnapPoint
        {
          coords = new Vector2(frameCount, dt),
          color = Color.Lerp(Color.white, Color.red, (dt - 1f / targetFPS) * targetFPS)
        };

        // Frames over 1.5 budgets (0.025 s at 60 FPS) move the one reused label onto this bar.
        if (dt > 1.5f / targetFPS)
        {
          if (peak == null)
          {
            peak = new SnapText();
          }

          peak.textPrefab = textPrefab;
          peak.label = string.Format("{0:0.00}", dt);
          peak.coords = pt.coords;
          peak.size = 6f;
          peak.color = Color.white;
          peak.anchor = TextAnchor.UpperCenter;
        }

        pts.Add(pt);

        features.Clear();

        if (peak != null)
        {
          features.Add(peak);
        }

        // The window covers the newest 60 frames, with y topping out at two frame budgets.
        config.axisRect = new Rect(frameCount - 60, 0f, 60f, 2f / targetFPS);
        config.SetFromRectTransform(GetComponent<RectTransform>());

        SnapChart.RenderBarChart(transform, config, pts, mesh, features);

        // Trimming from the front relies on pts staying in ascending frameCount order.
        while (pts.Count > 0)
        {
          var p = pts[0];
          if (p.coords.x >= frameCount - 60)
          {
            break;
          }
          pts.RemoveAt(0);
        }
      }
    }
  }
}
