/*
 * Swaps the mesh shown by a MeshFilter or SkinnedMeshRenderer on the same GameObject between an
 * assigned high-poly mesh and the mesh it started with. Awake must run first: it caches both
 * components and records the original shared mesh that EnableLowPoly restores. SetHighPoly only
 * picks between the two methods.
 */
using UnityEngine;
using VeldeNia.Common;
using PathologicalGames;
using DarkConfig;


public class LODMesh : MonoBehaviour
{
    MeshFilter meshFilter = null;
    SkinnedMeshRenderer skinnedMeshRenderer = null;

    public Mesh HighPolyMesh;
    Mesh LowPolyMesh = null;

    private void Awake()
    {
        meshFilter = GetComponent<MeshFilter>();
        skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();

        if (meshFilter != null)
        {
            LowPolyMesh = meshFilter.sharedMesh;
        }

        if (skinnedMeshRenderer != null)
        {
            // When both components exist, the skinned renderer's mesh overwrites the filter's, so
            // that one mesh becomes the restore target for both.
            LowPolyMesh = skinnedMeshRenderer.sharedMesh;
        }
    }

    public void EnableHighPoly()
    {
        if (meshFilter != null)
        {
            meshFilter.sharedMesh = HighPolyMesh;
        }

        if (skinnedMeshRenderer != null)
        {
            skinnedMeshRenderer.sharedMesh = HighPolyMesh;
        }
    }

    public void EnableLowPoly()
    {
        if (meshFilter != null)
        {
            meshFilter.sharedMesh = LowPolyMesh;
        }

        if (skinnedMeshRenderer != null)
        {
            skinnedMeshRenderer.sharedMesh = LowPolyMesh;
        }
    }

    public void SetHighPoly(bool isHighPoly)
    {
        if (isHighPoly)
        {
            EnableHighPoly();
        }
        else
        {
            EnableLowPoly();
        }
    }
}
