/*
 * Draws a column chart into a PixelQuad's texture. Each value becomes one pixel column whose bar
 * height is the value mapped from minY..maxY onto the chart's pixel height. Bars that reach the
 * top edge row mark it in exceedColor. AddValue keeps a list capped at the pixel width, and Update
 * redraws that list every frame. Render can also be called directly, and MakeBuckets averages (x,
 * y) samples into per-column values for it. The pixel array is read from the texture once and
 * reused for every redraw.
 */
using UnityEngine;
using System.Collections.Generic;
using VeldeNia.Common;

public class TextureTimeChart : MonoBehaviour
{
    public float minY;
    public float maxY;
    public Color32 color = new Color32(255, 255, 255, 255);
    public Color32 exceedColor = new Color32(255, 60, 60, 255);
    public Color32 backgroundColor = new Color32(255, 255, 255, 0);
    public Point pixel_size;
    public bool Enabled = true;
    PixelQuad quad;
    List<float> dataPoints = null;

    UnityEngine.Color32[] cachedPixels = null;

    public TextureTimeChart() { }

    public Vector3 WorldSize { get { return quad.worldSize; } }

    /// <summary>
    /// The new component's Awake looks up the PixelQuad on the same object, so the quad is created
    /// before the component is added.
    /// </summary>
    public static TextureTimeChart Create(Vector3 pos, Vector3 worldSize, Point pixel_size)
    {
        PixelQuad timeChart = PixelQuad.Create(pos, worldSize, pixel_size, "TextureTimeChart");
        timeChart.gameObject.AddComponent<TextureTimeChart>();
        return timeChart.GetComponent<TextureTimeChart>();
    }

    void Awake()
    {
        quad = GetComponent<PixelQuad>();
        pixel_size = quad.pixelDimensions;
        Render(new List<float>());
    }

    public void Render(IEnumerable<float> values)
    {
        if (!Enabled)
        {
            return;
        }

        var texture = quad.texture;
        // The cached array is reused, so every pixel of the pixel_size region is reset on each
        // call and old bars never linger. Indexing uses texture.width as the row stride.
        if (cachedPixels == null)
        {
            cachedPixels = texture.GetPixels32();
        }
        var pixels = cachedPixels;

        var x = pixel_size.x;
        var y = pixel_size.y;
        var width = texture.width;
        for (int i = 0; i < x; i++)
        {
            for (int j = 0; j < y; j++)
            {
                pixels[i + (j * width)] = backgroundColor;
            }
        }

        // draw baseline
        for (int i = 0; i < y; i++)
        {
            // This writes column 0 of every row. The first value's bar is drawn afterward and
            // covers it in that column.
            pixels[0 + i * width] = new UnityEngine.Color32(0, 0, 0, 128);
        }

        if (values != null)
        {
            var col = 0;
            foreach (var val in values)
            {
                var floatVal = (float)val;
                // The mapped height is rounded up, so any fractional result such as 14.2 colors 15
                // pixels.
                var number_of_pixels_to_color = Mathf.CeilToInt(
                    VeldeNia.Common.MathPlus.MapValue(floatVal, minY, maxY, 0f, pixel_size.y));

                // draw blocks starting at the bottom, going up
                for (var height = 0; height < number_of_pixels_to_color; height++)
                {
                    // Bar step 0 writes row y - 1, and each further step writes one row lower in
                    // index. Example with y = 10: a value mapping to 10 pixels colors rows 9 down
                    // to 1 and puts exceedColor on row 0. A value mapping above 10 only rewrites
                    // that same row 0 pixel, because the index uses 0 rather than h.
                    var h = y - height - 1;
                    if (h <= 0)
                    {
                        // value reaches the top: mark the first line
                        pixels[col + (0 * width)] = exceedColor;
                        continue;
                    }
                    pixels[col + h * width] = color;
                }

                col++;
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply();
    }

    /// <summary>
    /// Expects points ordered by descending x. Bucket i collects the points with x at or above maxX
    /// - (i + 1) × bucketSpan that earlier buckets did not take, and outputs their mean y, or 0 if
    /// it got none. Example: minX 0, maxX 10, 5 buckets, points (9,4), (8.5,2), (3,6) give [3, 0,
    /// 0, 6, 0]. An empty point list returns an empty list rather than zeros.
    /// </summary>
    public static List<float> MakeBuckets(int numBuckets, List<Vector2> points, float minX, float maxX)
    {
        var output = new List<float>();
        if (points.Count == 0)
        {
            return output;
        }

        var span = maxX - minX;
        var bucketSpan = span / numBuckets;
        var pointIndex = 0;

        var bucketMax = maxX - bucketSpan;
        var runningSum = 0f;
        var runningCount = 0f;

        for (var i = 0; i < numBuckets; i++)
        {
            while (pointIndex < points.Count && points[pointIndex].x >= bucketMax)
            {
                runningSum += points[pointIndex].y;
                runningCount++;
                pointIndex++;
            }

            var avg = (runningCount > 0.0f) ? runningSum / runningCount : 0.0f;
            output.Add(avg);
            runningSum = 0.0f;
            runningCount = 0.0f;
            bucketMax -= bucketSpan;
        }
        return output;
    }

    public void AddValue(float val)
    {
        if (dataPoints == null)
        {
            dataPoints = new List<float>();
        }
        // pixel_size.x is passed as the length cap, so the list holds about one value per chart
        // column.
        dataPoints.FixedLengthAppend(val, pixel_size.x);
    }

    void Update()
    {
        if (dataPoints != null)
        {
            Render(dataPoints);
        }
    }
}
