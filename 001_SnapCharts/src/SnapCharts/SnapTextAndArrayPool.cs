/*
 * Holds a static pool of reusable arrays, and a chart feature that places a UI Text label at a
 * data coordinate. Get<T>(n) returns the pooled array whose length is exactly n. The label draws
 * no mesh geometry: it ignores the mesh buffers it is given and instead positions its own Text
 * instance under the chart's transform.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace SnapCharts
{
	internal class StaticArrayPool
	{
		static List<Vector2[]> ptArrays = new List<Vector2[]>(100);
		static List<Vector3[]> vec3Arrays = new List<Vector3[]>(100);
		static List<int[]> intArrays = new List<int[]>(100);
		static List<Color32[]> color32Arrays = new List<Color32[]>(100);

		/// <summary>
		/// Slot i of each list holds an array of length i, so the request length is also the list
		/// index. Growing a list to length 5 adds arrays of lengths 0 through 5. Every call with
		/// the same length returns the same shared array, and its old contents are not cleared.
		/// </summary>
		public static T[] Get<T>(int length)
		{
			System.Collections.IList list = null;

			if(typeof(T) == typeof(Vector2))
			{
				while(ptArrays.Count <= length)
				{
					ptArrays.Add(new Vector2[ptArrays.Count]);
				}
				list = ptArrays;
			}
			else if(typeof(T) == typeof(Vector3))
			{
				while(vec3Arrays.Count <= length)
				{
					vec3Arrays.Add(new Vector3[vec3Arrays.Count]);
				}
				list = vec3Arrays;
			}
			else if(typeof(T) == typeof(int))
			{
				while(intArrays.Count <= length)
				{
					intArrays.Add(new int[intArrays.Count]);
				}
				list = intArrays;
			}
			else if(typeof(T) == typeof(Color32))
			{
				while(color32Arrays.Count <= length)
				{
					color32Arrays.Add(new Color32[color32Arrays.Count]);
				}
				list = color32Arrays;
			}

			return (T[])list[length];
		}
	}

	public class SnapText : SnapFeature
	{
		public Transform textPrefab;
		public float size;
		public Vector2 coords;
		public Color32 color;
		public TextAnchor anchor;
		public string label;

		/// <summary>
		/// Zero counts because the label adds nothing to the chart mesh.
		/// </summary>
		public int NumVertices { get { return 0; } }
		public int NumTris { get { return 0; } }

		UnityEngine.UI.Text text;
		RectTransform textTrf;

		/// <summary>
		/// Returns a unit direction away from the anchored edge, scaled by amount. For example,
		/// UpperRight with amount 0.5 gives (-0.5, 0.5).
		/// </summary>
		Vector2 GetPaddingOffset(float amount = 0.05f)
		{
			switch (anchor)
			{
				case TextAnchor.UpperLeft: return new Vector2(1, 1) * amount;
				case TextAnchor.UpperCenter: return new Vector2(0, 1) * amount;
				case TextAnchor.UpperRight: return new Vector2(-1, 1) * amount;
				case TextAnchor.MiddleLeft: return new Vector2(1, 0) * amount;
				case TextAnchor.MiddleCenter: return new Vector2(0, 0) * amount;
				case TextAnchor.MiddleRight: return new Vector2(-1, 0) * amount;
				case TextAnchor.LowerLeft: return new Vector2(1, -1) * amount;
				case TextAnchor.LowerCenter: return new Vector2(0, -1) * amount;
				case TextAnchor.LowerRight: return new Vector2(-1, -1) * amount;
			}

			return new Vector2(0, 0) * amount;
		}

		public void SetActive(bool active)
		{
			if (text != null)
			{
				this.text.enabled = active;
			}
		}

		public void Render(Transform parent, BarChartConfig config, Vector3[] verts, int vertOffset, int[] tris, int trisOffset, Vector2[] uvs, int uvsOffset, Color32[] colors, int colorsOffset)
		{
			if (textPrefab == null)
			{
				return;
			}

			// The Text object is created on the first Render and reused on later calls.
			if (text == null)
			{
				var textTrf = UnityEngine.Object.Instantiate<Transform>(textPrefab);
				text = textTrf.GetComponent<UnityEngine.UI.Text>();
				this.textTrf = textTrf.GetComponent<RectTransform>();
				textTrf.SetParent(parent, false);
			}

			text.text = label;
			text.fontSize = 20;
			text.color = color;
			text.alignment = anchor;
			// The font size is fixed at 20, so scale supplies the requested size: 16 gives a scale
			// of 0.8.
			this.textTrf.localScale = Vector3.one * size / 20f;
			// UpperRight gives 0.5 - (-0.5, 0.5) = pivot (1, 0).
			this.textTrf.pivot = Vector2.one * 0.5f - GetPaddingOffset(0.5f);

			Vector2 chartMin = config.meshRect.min;
			Vector2 chartMax = config.meshRect.max;

			Vector2 dataMin = config.axisRect.min;
			Vector2 dataMax = config.axisRect.max;

			// Convert raw data points to percentages.
			Vector2 coordsPct = new Vector2(Mathf.InverseLerp(dataMin.x, dataMax.x, coords.x), Mathf.InverseLerp(dataMin.y, dataMax.y, coords.y));

			// InverseLerp clamps its result to 0..1. A coordinate at or below the axis minimum
			// maps to 0 and is hidden, while one above the maximum clamps to 1 and stays visible
			// at the edge.
			if (coordsPct.x <= 0 || coordsPct.x > 1 || coordsPct.y <= 0 || coordsPct.y > 1)
			{
				text.gameObject.SetActive(false);
			}
			else
			{
				text.gameObject.SetActive(true);
			}

			// The position is shifted by 3% of the chart away from the anchored edge. UpperRight
			// moves it by (-0.03, +0.03).
			coordsPct += GetPaddingOffset(0.03f);

			// Convert data ranges to mesh ranges.
			Vector2 scaledCoords = coordsPct.MulPointwise(chartMax - chartMin) + chartMin;

			text.transform.localPosition = scaledCoords;
		}
	}
}
