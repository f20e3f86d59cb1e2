using UnityEngine;
using VeldeNia.Common;

/// <summary>
/// A flat quad in the world that shows a texture the code writes pixel by pixel (the debug time
/// charts). The texture's width is rounded up to a power of two, so rows are texture.width apart;
/// the quad shows the pixelDimensions corner of it.
/// </summary>
public class PixelQuad : MonoBehaviour
{
    public Point pixelDimensions;
    public Vector3 worldSize;
    public Texture2D texture;

    public static PixelQuad Create(Vector3 pos, Vector3 worldSize, Point pixelDimensions, string name)
    {
        var go = new GameObject(name);
        go.transform.position = pos;

        var texture = new Texture2D(Mathf.NextPowerOfTwo(pixelDimensions.x), Mathf.NextPowerOfTwo(pixelDimensions.y), TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Point;
        texture.name = name;

        // The quad's corner at pos, spanning worldSize; its UVs cover the used corner of the
        // texture only.
        var u = (float)pixelDimensions.x / texture.width;
        var v = (float)pixelDimensions.y / texture.height;
        var mesh = new Mesh();
        mesh.vertices = new[] {
            Vector3.zero, new Vector3(worldSize.x, 0, 0), new Vector3(0, worldSize.y, 0), new Vector3(worldSize.x, worldSize.y, 0) };
        mesh.uv = new[] { Vector2.zero, new Vector2(u, 0), new Vector2(0, v), new Vector2(u, v) };
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;

        var material = new Material(Shader.Find("Unlit/Transparent"));
        material.SetTexture("_MainTex", texture);
        go.AddComponent<MeshRenderer>().sharedMaterial = material;

        var quad = go.AddComponent<PixelQuad>();
        quad.pixelDimensions = pixelDimensions;
        quad.worldSize = worldSize;
        quad.texture = texture;
        return quad;
    }
}
