/*
 * Holds a prefab's art data (bounds, renderers, LOD meshes and ComplexChild parts) and passes
 * initialisation, per-frame updates and detail switching on to them.
 */
using VeldeNia.Common;
using UnityEngine;

public class ArtInfo : MonoBehaviour
{
    public bool ShouldOverrideCenter;
    public Vector3 OverrideCenter = Vector3.zero;

    public Bounds bounds;
    public Renderer[] renderers;
    public ParticlesHolder[] particleHolders;
    public LODMesh[] lods;
    public ComplexChild[] complexChilds;

    [TooltipAttribute("If the prefabs animation controller is not sitting at the root you need to manually specify it here")]
    public Animator animator;

    /// <summary>
    /// OverrideCenter wins only when ShouldOverrideCenter is set; otherwise the stored bounds
    /// centre is used.
    /// </summary>
    public Vector3 GetCenter()
    {
        return this.ShouldOverrideCenter ? this.OverrideCenter : this.bounds.center;
    }

    public void SetHighPoly(bool isHighPoly) {
        if (this.lods != null && this.lods.Length > 0) {
            foreach (var lod in this.lods) {
                lod.SetHighPoly(isHighPoly);
            }
        }
    }

    public void Init()
    {
        // Each ComplexChild receives this ArtInfo before the outline step below.
        if (this.complexChilds != null && this.complexChilds.Length > 0) {
            foreach (var child in this.complexChilds) {
                child.ArtInfoInit(this);
            }
        }

        {
            var enabled = true;
            // When DisableCameraOnKey.IsDisabled is set, outlines are turned off for objects under
            // a MarkerIndex and on for all others; otherwise every found Outline is enabled.
            if (DisableCameraOnKey.IsDisabled) {
                var isEntity = this.gameObject.GetComponentInParent<MarkerIndex>() != null;
                enabled = !isEntity;
            }

            if (this.renderers != null) {
                foreach (var r in this.renderers) {
                    if (r == null) continue;
                    var ol = r.GetComponent<Outline>();
                    if (ol != null) {
                        ol.enabled = enabled;
                    }
                }
            }
        }
    }

    public void FrameUpdate(float elapsed)
    {
        if (this.complexChilds != null && this.complexChilds.Length > 0) {
            foreach (var child in this.complexChilds) {
                child.ArtInfoUpdate(elapsed);
            }
        }
    }

    /// <summary>
    /// Child parts that receive the owning ArtInfo at Init and the elapsed time on each
    /// FrameUpdate.
    /// </summary>
    public abstract class ComplexChild : MonoBehaviour {
        public abstract void ArtInfoInit(ArtInfo artInfo);
        public abstract void ArtInfoUpdate(float elapsed);
    }
}
