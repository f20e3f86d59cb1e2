/*
 * Draws recent server frame times as a bar chart against a time budget line. Each frame, Update
 * syncs the budget with the server's rate, sorts the records and colours each bar by how far it
 * exceeds the budget. It sizes the axes to one budget-length window and removes records older than
 * that window. When rendering is off, empty lists are drawn instead.
 */
using UnityEngine;
using System.Collections.Generic;
using SnapCharts;

public struct FramePerfRecord : System.IComparable<FramePerfRecord> {
    public int frameNumber;
    public float frameTime;
    public float updateTime;
    public float graphicsTime;
    public bool wasGC;


    /// <summary>
    /// Ordering uses only frameNumber, so Sort puts records in frame order. Records with the same
    /// number compare as equal.
    /// </summary>
    public  int CompareTo(FramePerfRecord other) {
        if (frameNumber < other.frameNumber) return -1;
        if (frameNumber > other.frameNumber) return 1;
        return 0;
    }
}

public class ServerTimeChart : MonoBehaviour {

    public Transform textPrefab;

    public float targetFPS = 30; 
    public List<FramePerfRecord> frames = new List<FramePerfRecord>();

    private List<SnapPoint> pts = new List<SnapPoint>();
    private List<SnapFeature> features = new List<SnapFeature>();
    private Mesh mesh;

    private SnapFeature yline;
    private SnapText ylabel;
    private BarChartConfig config;

    public bool IsRendering = true;

    void Start () {
        mesh = GetComponent<MeshFilter>().mesh;
        config = new BarChartConfig();

        ylabel = new SnapText {
            textPrefab = textPrefab,
            label = string.Format("{0:0}", 1f/targetFPS*1000f),
            coords = new Vector2(0, 1f / targetFPS),
            size = 6,
            color = Color.white,
            anchor = TextAnchor.MiddleRight,
        };
        yline = new HorizontalLine {
            y = 1f/targetFPS,
            thicknessPct = .005f,
            color = new Color(0,0,0, .2f),
        };

        // Rendering is on only when the player's preferences show debug info.
        IsRendering = GameClient.Instance.Preferences.DoesShowDebugInfo;
    }


    void Update () {
        var serverFPS = SBConfig.Instance.GetGlobalConfig().serverFPS;
        // The budget label and line are rebuilt only when the server's rate changes, not each frame.
        if (serverFPS != targetFPS) {
            targetFPS = serverFPS;
            ylabel.label = string.Format("{0:0}", 1f/targetFPS*1000f);
            ylabel.coords.y = 1f / targetFPS;
            // Writing the copy back into yline keeps this correct whether HorizontalLine is a
            // class or a struct.
            var line = (HorizontalLine)yline;
            line.y = 1f/targetFPS;
            yline = line;
        }
        features.Clear();
        features.Add(ylabel);
        features.Add(yline);

        var maxFrame = 0;
        if (frames.Count > 0) {
            var latestFrame = frames[frames.Count - 1];
            maxFrame = latestFrame.frameNumber;
        }
        // Puts the budget label 29 frames before the newest frame.
        ylabel.coords.x = maxFrame - 29;
        pts.Clear();
        frames.Sort();

        for(var i=0; i<frames.Count; i++) {
            var frame = frames[i];
            // The factor is the overrun in budgets. At 30 FPS a 0.05 s frame gives (0.05 - 0.0333)
            // * 30 = 0.5, which is halfway to red. Frames within budget give a negative factor,
            // which Unity's Color.Lerp clamps to grey.
            var color = Color.Lerp(Color.grey, Color.red, (frame.frameTime - 1f/targetFPS) * targetFPS);
            if (frame.wasGC) {
                color = Color.Lerp(Color.yellow, Color.black, .25f);
            }
            pts.Add(new SnapPoint {
                coords = new Vector2 (frame.frameNumber, frame.frameTime),
                color = color,
            });
        }

        // The x axis spans targetFPS frames ending at maxFrame. The y axis is four budgets tall:
        // 4/30 ≈ 0.133 s at 30 FPS.
        config.axisRect = new Rect(maxFrame - targetFPS, 0, targetFPS, 4f/targetFPS);
        config.barPaddingPct = 0;
        config.SetFromRectTransform(GetComponent<RectTransform>());

        // cleanup
        while (frames.Count > 0 && frames[0].frameNumber < maxFrame - targetFPS) {
            frames.RemoveAt(0);
        }

        if (!IsRendering) {
            // Rendering still runs, but with the shared empty lists instead of the built points
            // and features.
            SnapChart.RenderBarChart(transform, config, emptyPts, mesh, emptyFeatures);
            return;
        }


        SnapChart.RenderBarChart(transform, config, pts, mesh, features);
    }

    static List<SnapPoint> emptyPts = new List<SnapPoint>();
    static List<SnapFeature> emptyFeatures = new List<SnapFeature>();
}
