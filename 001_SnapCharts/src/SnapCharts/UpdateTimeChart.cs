/*
 * Draws a rolling bar chart of per-frame times. Each Update appends a bar for the last frame, sets
 * the axis window to end at the current frame, renders the chart through SnapChart, and drops bars
 * that have scrolled out. OnSecondTickedOver moves and relabels the average-time label, and shows
 * the worst-frame label only when that frame exceeded twice the average. When IsRendering is
 * false, empty shared lists are rendered instead.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SnapCharts
{
	public class UpdateTimeChart : MonoBehaviour
	{
		public float targetFPS = 60f;
		public bool IsRendering = true;
		public Transform textPrefab;

		Mesh mesh;
		List<SnapPoint> pts = new List<SnapPoint>();
		List<SnapFeature> features = new List<SnapFeature>();
		SnapFeature yline;
		SnapText ylabel;
		SnapText worstlabel;
		int frameCount;

		BarChartConfig config;

		static List<SnapPoint> emptyPts = new List<SnapPoint>();
		static List<SnapFeature> emptyFeatures = new List<SnapFeature>();

		void Start()
		{
			// A vsync count of 1 sets 60 and 2 sets 30. Otherwise a positive targetFrameRate is
			// used, and failing that the inspector value is kept.
			if (QualitySettings.vSyncCount > 0)
			{
				if (QualitySettings.vSyncCount == 1)
				{
					targetFPS = 60f;
				}

				if (QualitySettings.vSyncCount == 2)
				{
					targetFPS = 30f;
				}
			}
			else if (Application.targetFrameRate > 0)
			{
				targetFPS = Application.targetFrameRate;
			}

			IsRendering = GameClient.Instance.Preferences.DoesShowDebugInfo;
			mesh = GetComponent<MeshFilter>().mesh;

			config = new BarChartConfig();

			// The label is in milliseconds: at 60 fps, 1/60*1000 = 16.67, which formats as "17".
			ylabel = new SnapText()
			{
				textPrefab = textPrefab,
				label = string.Format("{0:0}", 1f / targetFPS * 1000f),
				coords = new Vector2(0, 0),
				size = 16,
				color = Color.white,
				anchor = TextAnchor.UpperRight,
			};

			// Marks the target frame time, for example 0.0167 s at 60 fps.
			yline = new HorizontalLine()
			{
				y = 1f / targetFPS,
				thicknessPct = 0.005f,
				color = new Color(1f, 1f, 1f, 0.2f),
			};

			worstlabel = new SnapText()
			{
				textPrefab = textPrefab,
				label = "0",
				coords = new Vector2(0, 1 / targetFPS),
				size = 16,
				color = Color.clear,
				anchor = TextAnchor.UpperRight,
			};
		}

		public void OnSecondTickedOver(int numFrames, float worstFrame)
		{
			ylabel.coords.y = 1f / numFrames;
			// Integer division: 60 frames gives "16", while the line above places the label at
			// 0.0167.
			ylabel.label = string.Format("{0:0}", 1000 / numFrames);

			// With an average of 1/60 s, the worst-frame label appears only for frames longer than
			// about 33 ms.
			if (worstFrame > ylabel.coords.y * 2)
			{
				worstlabel.coords.y = worstFrame;
				worstlabel.label = string.Format("{0:0}", 1000f * worstFrame);

				worstlabel.color = Color.Lerp(Color.red, Color.white, 0.6f);
			}
			else
			{
				worstlabel.color = Color.clear;
			}
		}

		void Update()
		{
			using (AnomalyScript.Detector.Block("UpdateTimeChart.Update"))
			{
				frameCount++;

				var frameTime = PerfMonitor.Instance.lastFrameTime;

				// The list is refilled each frame, with no reallocation, because Clear keeps its
				// capacity.
				features.Clear();
				features.Add(ylabel);
				features.Add(yline);
				features.Add(worstlabel);

				// frameCount is the right end of the axis window, so x maps to 1 and the labels
				// sit at the right edge.
				ylabel.coords.x = frameCount;
				worstlabel.coords.x = ylabel.coords.x;

				// t is how far the frame overran, counted in target frames: at 60 fps, 1/60 s
				// gives grey and 2/60 s or more gives full red. Lerp clamps t, so faster frames
				// stay grey.
				Color c = Color.Lerp(Color.gray, Color.red, ((float)frameTime - 1f / targetFPS) * targetFPS);

				if (PerfMonitor.Instance.lastFrameWasGC)
				{
					c = Color.Lerp(Color.yellow, Color.black, 0.25f);
				}

				// Push back a new sample at the newest spot.
				pts.Add(new SnapPoint()
				{
					coords = new Vector2(frameCount, (float)frameTime),
					color = c,
				});

				// Determine axis ranges, with max based on target frame rate.
				config.axisRect = new Rect(frameCount - targetFPS, 0, targetFPS, 6f / targetFPS);

				config.barPaddingPct = 0;

				// Update config space to match rect transform container for rendering.
				config.SetFromRectTransform(GetComponent<RectTransform>());

				if (!IsRendering)
				{
					worstlabel.SetActive(false);
					ylabel.SetActive(false);

					// FAST PATH to avoid GC.Alloc() calls.
					// Render bar chart with empty points and no extra features.
					SnapChart.RenderBarChart(transform, config, emptyPts, mesh, emptyFeatures);
				}
				else
				{
					worstlabel.SetActive(true);
					ylabel.SetActive(true);

					// Render bar chart (renders via Unity Mesh() class).
					SnapChart.RenderBarChart(transform, config, pts, mesh, features);
				}

				// Remove the oldest samples once they move off chart, whether it renders or not.
				while (pts.Count > 0)
				{
					var pt = pts[0];

					if (pt.coords.x < frameCount - 60)
					{
						pts.RemoveAt(0);
					}
					else
					{
						break;
					}
				}
			}
		}
	}
}
