/*
 * Builds a per-object copy of a source mesh that shows one sprite. SetupMesh clones sourceMesh and
 * assigns the clone to the MeshFilter. It then rewrites the clone's UVs into the sprite's region
 * of its texture, fills every vertex color with the tint, and recalculates bounds and normals. The
 * texture reaches the renderer through a MaterialPropertyBlock rather than through a material
 * edit. StaticArrayPool supplies scratch arrays of an exact length for the UV and color writes,
 * keeping one shared array per element type and length.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Lidgren.Network;
using DarkTonic.MasterAudio;
using System.Collections;
using UnityEngine.EventSystems;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using Copper;
using VeldeNia.Common;

/// <summary>
/// ExecuteInEditMode makes Awake run in the editor as well, which is why SetupMesh treats edit mode
/// and play mode separately.
/// </summary>
[ExecuteInEditMode]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class SpriteMesh : MonoBehaviour
{
    public Sprite sprite;
    public Mesh sourceMesh;
    [HideInInspector]
    public Mesh mesh;
    public Color color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
    [HideInInspector]
    public MeshRenderer meshRenderer;
    [HideInInspector]
    public MeshFilter meshFilter;
    /// <summary>
    /// Caches the components that RequireComponent guarantees, unless they are already serialized,
    /// and then builds the mesh. Both caches must be set before SetupMesh runs, because it uses
    /// them without null checks.
    /// </summary>
    private void Awake()
    {
        if (meshRenderer == null)
        {
            meshRenderer = GetComponent<MeshRenderer>();
        }
        if (meshFilter == null)
        {
            meshFilter = GetComponent<MeshFilter>();
        }
        SetupMesh();
    }
    public void SetupMesh()
    {
        // Nothing is built until both sprite and sourceMesh are set; in that case any mesh
        // assigned earlier stays in place.
        if (sprite == null) return;
        if (sourceMesh == null) return;
        // Editing a clone keeps the UV and color changes below off the sourceMesh asset. Because
        // each call clones again, repeated calls start from sourceMesh's UVs instead of
        // compounding earlier remaps.
        mesh = Instantiate<Mesh>(sourceMesh);
        if (Application.isEditor && !Application.isPlaying)
        {
            meshFilter.sharedMesh = mesh;
        }
        else
        {
            meshFilter.mesh = mesh;
        }
        mesh.name = sprite.name;
        SetupPropertyBlock();
        SetupUvs();
        SetupColors();
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
    }
    /// <summary>
    /// Sets _MainTex per renderer, so renderers sharing one material can each show a different
    /// sprite texture. GetPropertyBlock loads the values already on the renderer, so only the
    /// texture entry changes.
    /// </summary>
    private void SetupPropertyBlock()
    {
        if (sprite == null) return;
        MaterialPropertyBlock props = new MaterialPropertyBlock();
        // property id for texture
        int textureId = Shader.PropertyToID("_MainTex");
        // clear existing properties for safety
        props.Clear();
        // get existing properties
        meshRenderer.GetPropertyBlock(props);
        // set properties
        props.SetTexture(textureId, sprite.texture);
        // apply properties
        meshRenderer.SetPropertyBlock(props);
    }
    private void SetupUvs()
    {
        if (mesh == null) return;
        if (sprite == null) return;
        // Maps each source UV in 0..1 into the sprite's pixel rectangle within its texture.
        // Example: a 256-wide texture with textureRect x from 64 to 128 gives startU 0.25 and
        // spanU 0.25, so a source u of 0.5 becomes 0.25 + 0.25 × 0.5 = 0.375.
        Rect spriteRect = sprite.textureRect;
        Vector2 textureSize = new Vector2(sprite.texture.width, sprite.texture.height);
        float startU = spriteRect.min.x / textureSize.x;
        float endU = spriteRect.max.x / textureSize.x;
        float startV = spriteRect.min.y / textureSize.y;
        float endV = spriteRect.max.y / textureSize.y;
        float spanU = endU - startU;
        float spanV = endV - startV;
        Vector2[] uv = mesh.uv;
        int n = uv.Length;
        // The pooled array has exactly n elements, one UV per vertex. It is the same instance that
        // any later caller asking for n Vector2 values receives.
        Vector2[] newUv = StaticArrayPool.Get<Vector2>(n);
        for (int i = 0; i < n; i++)
        {
            newUv[i] = new Vector2(
                        startU + (spanU * uv[i].x),
                        startV + (spanV * uv[i].y)
                    );
        }
        mesh.uv = newUv;
    }
    private void SetupColors()
    {
        int n = mesh.vertexCount;
        Color32[] colors = StaticArrayPool.Get<Color32>(n);
        // The tint is converted to Color32 once, outside the loop. mesh is not null-checked here,
        // so this relies on SetupMesh having assigned it first.
        Color32 color32 = color;
        for (int i = 0; i < n; i++)
        {
            colors[i] = color32;
        }
        mesh.colors32 = colors;
    }
}

/// <summary>
/// Keeps one list per element type in which entry k is an array of length k. Get(length) therefore
/// returns an exactly sized array and allocates only when a list first grows. Arrays are handed out
/// again without being cleared, so a caller must overwrite every element and must not hold the
/// array across another Get of the same type and length.
/// </summary>
internal class StaticArrayPool
{
    private static List<Vector2[]> ptArrays = new List<Vector2[]>(100);
    private static List<Vector3[]> vec3Arrays = new List<Vector3[]>(100);
    private static List<int[]> intArrays = new List<int[]>(100);
    private static List<Color32[]> color32Arrays = new List<Color32[]>(100);
    public static T[] Get<T>(int length)
    {
        IList lists = null;
        // Each while loop grows its list until index length exists; asking for length 10 on an
        // empty list adds arrays of lengths 0 through 10. Only Vector2, Vector3, int and Color32
        // are handled; any other T leaves lists null, and the final indexing throws
        // NullReferenceException.
        if (typeof(T) == typeof(Vector2))
        {
            // expand if needed
            while (ptArrays.Count <= length)
            {
                ptArrays.Add(new Vector2[ptArrays.Count]);
            }
            lists = ptArrays;
        }
        else if (typeof(T) == typeof(Vector3))
        {
            // expand if needed
            while (vec3Arrays.Count <= length)
            {
                vec3Arrays.Add(new Vector3[vec3Arrays.Count]);
            }
            lists = vec3Arrays;
        }
        else if (typeof(T) == typeof(int))
        {
            // expand if needed
            while (intArrays.Count <= length)
            {
                intArrays.Add(new int[intArrays.Count]);
            }
            lists = intArrays;
        }
        else if (typeof(T) == typeof(Color32))
        {
            // expand if needed
            while (color32Arrays.Count <= length)
            {
                color32Arrays.Add(new Color32[color32Arrays.Count]);
            }
            lists = color32Arrays;
        }
        return lists[length] as T[];
    }
}
