using UnityEngine;

/// <summary>
/// Marks a renderer for OutlineEffect, which draws an outline around every enabled Outline.
/// </summary>
[RequireComponent(typeof(Renderer))]
public class Outline : MonoBehaviour
{
    [HideInInspector]
    public Renderer Renderer;
    [HideInInspector]
    public MeshFilter mesh;
    [HideInInspector]
    public SkinnedMeshRenderer skinnedMeshRenderer;

    void Awake()
    {
        Renderer = GetComponent<Renderer>();
        mesh = GetComponent<MeshFilter>();
        skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
    }

    void OnEnable()
    {
        OutlineEffect.Outlines.Add(this);
    }

    void OnDisable()
    {
        OutlineEffect.Outlines.Remove(this);
    }
}
