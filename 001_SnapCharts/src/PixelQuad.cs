using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// A flat quad in the world showing a texture that code writes pixel by pixel (the debug charts
/// draw into it), with one texel per pixel and no filtering.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class PixelQuad : MonoBehaviour
{
    public Point pixelDimensions;
    public Vector3 worldSize;
    public Texture2D texture;

    /// <summary>
    /// A quad of worldSize with its lower left corner at pos, showing a pixelDimensions texture.
    /// </summary>
    public static PixelQuad Create(Vector3 pos, Vector3 worldSize, Point pixelDimensions, string name)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>();
        var quad = go.AddComponent<PixelQuad>();
        quad.Setup(worldSize, pixelDimensions);
        return quad;
    }

    void Setup(Vector3 worldSize, Point pixelDimensions)
    {
        this.worldSize = worldSize;
        this.pixelDimensions = pixelDimensions;
        texture = new Texture2D(pixelDimensions.x, pixelDimensions.y, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;

        var mesh = new Mesh();
        mesh.vertices = new[]
        {
            Vector3.zero,
            new Vector3(worldSize.x, 0f, 0f),
            new Vector3(0f, worldSize.y, 0f),
            new Vector3(worldSize.x, worldSize.y, 0f),
        };
        mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        GetComponent<MeshFilter>().mesh = mesh;

        var material = new Material(Shader.Find("Unlit/Transparent"));
        material.SetTexture("_MainTex", texture);
        GetComponent<MeshRenderer>().material = material;
    }
}
