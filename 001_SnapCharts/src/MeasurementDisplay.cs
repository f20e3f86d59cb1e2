/*
 * Plots timed measurements as a bar chart on this object's mesh, with a text label pinned to the
 * newest bar. AcceptMeasurement colours each sample by its place between minValue and maxValue and
 * appends it to values. Update then fits the x axis from the first to the last stored sample and
 * re-renders every frame, passing empty lists while the system HUD reports rendering off. Awake
 * must run before any measurement arrives, because it creates the sample buffer.
 */
using System.Collections.Generic;
using SnapCharts;
using VeldeNia.Common;
using UnityEngine;

public class MeasurementDisplay : MonoBehaviour
{
    /// <summary>
    /// Overwritten from SystemHud every Update, so an inspector value only lasts until the first
    /// frame.
    /// </summary>
    public bool IsRendering = true;

    public float minValue;
    public Color minColor = Color.white;
    public float maxValue = 1.0f;
    public Color maxColor = Color.white;

    public float KeepThisManySeconds = 15.0f;
    public float SampleInterval = 1.0f; // optimal seconds per sample for given KeepThisManySeconds
    public float multiplyLabelBy = 1000;
    public Transform textPrefab;
    public string labelFormat = "{0:0}";
    public CircularList<SnapPoint> values;
    List<SnapFeature> features = new List<SnapFeature>();
    Mesh mesh;
    SnapText ylabel;
    BarChartConfig config;

    static List<SnapPoint> emptyPts = new List<SnapPoint>();
    static List<SnapFeature> emptyFeatures = new List<SnapFeature>();

    void Awake()
    {
        // Capacity is the window divided by the sample interval, rounded up: 15 s at 1 s gives 15,
        // and at 0.4 s ceil(37.5) gives 38.
        this.values = new CircularList<SnapPoint>(Mathf.CeilToInt(KeepThisManySeconds / SampleInterval));

        this.mesh = GetComponent<MeshFilter>().mesh;
        this.config = new BarChartConfig();

        ylabel = new SnapText()
        {
            textPrefab = textPrefab, label = string.Empty, coords = new Vector2(0, 0), size = 16, color = Color.white, anchor = TextAnchor.UpperRight
        };
        // template text label
        this.features.Add(ylabel);
    }

    public void AcceptMeasurement(float time, float value)
    {
        // InverseLerp clamps to 0..1, so with range 0..1 a value of 0.25 sits a quarter of the way
        // to maxColor, and out-of-range values take the end colour.
        values.Add(new SnapPoint()
        {
            coords = new Vector2(time, value), color = Color.Lerp(minColor, maxColor, Mathf.InverseLerp(minValue, maxValue, value))
        });
    }

    void Update()
    {
        IsRendering = SystemHud.Instance.isRendering;

        using (AnomalyScript.Detector.Block("MeasurementDisplay.Update"))
        {
            // With no samples the last-sample lookup below would fail, so the frame is skipped.
            if (values.Count == 0)
            {
                return;
            }

            float minX = values[0].coords.x;
            float maxX = values[values.Count - 1].coords.x;
            config.axisRect = new Rect(minX, minValue, maxX - minX, maxValue);

            config.barPaddingPct = 0;
            config.SetFromRectTransform(GetComponent<RectTransform>());

            if (!IsRendering)
            {
                ylabel.SetActive(false);
                SnapChart.RenderBarChart(transform, config, emptyPts, this.mesh, emptyFeatures);
                return;
            }

            // update text label
            SnapPoint lastPoint = values[values.Count - 1];
            // 0.0123 × 1000 = 12.3, shown as "12" with the default format.
            ylabel.label = string.Format(labelFormat, lastPoint.coords.y * multiplyLabelBy);
            ylabel.coords = lastPoint.coords;
            ylabel.SetActive(true);

            SnapChart.RenderBarChart(transform, config, values, this.mesh, features);
        }
    }

    void SetMinMaxFromValues()
    {
        float min = float.PositiveInfinity;
        float max = float.NegativeInfinity;
        foreach (var pt in values)
        {
            if (pt.coords.y < min)
            {
                min = pt.coords.y;
            }

            if (pt.coords.y > max)
            {
                max = pt.coords.y;
            }
        }
    }
}
