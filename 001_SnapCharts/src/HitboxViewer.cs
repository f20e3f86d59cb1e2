/*
 * Draws the outline of a 2D box or circle collider as a ribbon mesh on a child object. Activate
 * creates that object from the player HUD's prefab when needed and parents it at the local origin.
 * It then lays out ribbon nodes around the collider and renders them into the object's MeshFilter.
 * Deactivate destroys the object, and IsShowingHitboxes tells callers whether outlines are
 * enabled.
 */
using System.Collections.Generic;
using VeldeNia.Common;
using RibbonKit;
using UnityEngine;

public class HitboxViewer : MonoBehaviour {
    private Bounds vizBounds;
    private Transform vizTransform;

    private List<RibbonKit.RibbonNode> m_nodes = new List<RibbonKit.RibbonNode>();

    public Color MainColor = Color.blue;
    public static bool IsShowingHitboxes() {
        // && binds tighter than ||, so either the HUD toggle or the global config flag turns
        // hitboxes on.
        return SystemHud.Instance != null && SystemHud.Instance.showingHitBoxes || SBConfig.Instance.GetGlobalConfig() != null && SBConfig.Instance.GetGlobalConfig().showHitboxes;
    }

    public void Activate() {
        Collider2D collider = GetComponent<Collider2D>();
        // Each as-cast yields null for the other collider type, so a collider of neither type
        // leads to Deactivate.
        Activate((collider as BoxCollider2D), (collider as CircleCollider2D));
    }

    public GameObject viz;
    public bool useThinViz;

    public void Activate(BoxCollider2D box, CircleCollider2D circ) {
        if (viz == null) {
            if (box != null || circ != null) {
                if (PlayerHud.Instance == null) {
                    return;
                }
                viz = (GameObject)Instantiate(PlayerHud.Instance.ribbonHitboxViz);
            }
        }

        if (viz != null) {
            vizTransform = viz.transform;
            vizTransform.SetParent(transform, false);
            vizTransform.localPosition = Vector3.zero;
            vizTransform.localRotation = Quaternion.identity;
        }

        // Cleared so that each Activate rebuilds the outline from scratch.
        m_nodes.Clear();
        if (circ != null) {
            var R = circ.radius;
            var center = new Vector3(circ.offset.x, circ.offset.y, 0f);
            // For example, R 2 gives a thickness of 0.3, and R 0.1 gives 0.015, which is clamped
            // up to 0.05.
            var thickness = useThinViz ? R : Mathf.Clamp(R * 0.15f, 0.05f, 5f);

            var nstops = 20;
            var totalangle = 360f;

            for (int node = 0; node < nstops; ++node) {
                // Dividing by 19 steps makes node 19 land on 360, the same direction as node 0, so
                // the ring closes.
                var angle = node * (totalangle / (nstops - 1));
                var vec = VeldeNia.Common.Vector2Extensions.FromAngle(angle);
                var pos = center + vec.XYZ()*R;
                var rnode = new RibbonKit.RibbonNode(pos, 0.0f, thickness);
                rnode.LeftNormal = vec;
                rnode.Color = MainColor;

                m_nodes.Add(rnode);
            }
        }
        else if (box != null) {
            var hs = (Vector3) (box.size*0.5f);
            // hs_m is hs mirrored in x. For example, size (4, 2) with zero offset gives the
            // corners (2, -1), (-2, -1), (-2, 1) and (2, 1), in the order they are added.
            var hs_m = (Vector3) (new Vector2(-box.size.x, box.size.y)*0.5f);
            var center = new Vector3(box.offset.x, box.offset.y, 0f);
            var thickness = useThinViz 
                ? Mathf.Min(hs.x, hs.y) 
                : Mathf.Clamp(Mathf.Min(hs.x, hs.y) * 0.15f, 0.05f, 5f);

            var node = new RibbonKit.RibbonNode(center - hs_m, 0f, thickness);
            node.LeftNormal = -hs_m.SnapTo45();
            node.Color = MainColor;
            m_nodes.Add(node);
            
            node = new RibbonKit.RibbonNode(center - hs, 0f, thickness);
            node.LeftNormal = -hs.SnapTo45();
            node.Color = MainColor;
            m_nodes.Add(node);

            node = new RibbonKit.RibbonNode(center + hs_m, 0f, thickness);
            node.LeftNormal = hs_m.SnapTo45();
            node.Color = MainColor;
            m_nodes.Add(node);

            node = new RibbonKit.RibbonNode(center + hs, 0f, thickness);
            node.LeftNormal = hs.SnapTo45();
            node.Color = MainColor;
            m_nodes.Add(node);

            // Repeating the first corner closes the rectangle.
            m_nodes.Add(m_nodes[0]);
        }
        else {
            Deactivate();
            return;
        }

        RibbonKit.Ribbon.SetV01(m_nodes);
        RibbonKit.Ribbon.SetU0N(m_nodes, 1f);

        // MeshFilter.mesh gives this filter its own mesh instance, so writing into it leaves the
        // prefab's shared mesh untouched.
        var mesh = viz.GetComponent<MeshFilter>().mesh;
        RibbonKit.Ribbon.RenderRibbonMesh(m_nodes, mesh);
    }

    public void Deactivate() {
        Destroy(viz);
        viz = null;
    }
}
