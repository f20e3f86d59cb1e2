// Stand-ins for the uGUI layout components: they hold their settings, and a horizontal or vertical layout
// group places its active children one after the other from its top left corner, each at its size (a
// LayoutElement's, or a nested group's preferred size, which it takes), after the frame's updates and when a
// rebuild is forced, so that the controls' navigation finds its neighbours (not Unity's code).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        internal abstract Vector2 preferredSize { get; }
        internal abstract void SetLayout();

        // as Unity's canvas lays out before it draws
        void LateUpdate() { SetLayout(); }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        internal abstract bool isVertical { get; }

        List<RectTransform> Children()
        {
            var children = new List<RectTransform>();
            foreach (Transform child in transform)
                if (child.gameObject.activeSelf && child is RectTransform) children.Add((RectTransform)child);
            return children;
        }

        static Vector2 SizeOf(RectTransform child)
        {
            var group = child.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) return group.preferredSize;
            var size = child.sizeDelta;
            var element = child.GetComponent<LayoutElement>();
            if (element != null && element.preferredHeight >= 0) size.y = element.preferredHeight;
            else if (element != null && element.minHeight >= 0) size.y = element.minHeight;
            return size;
        }

        internal override Vector2 preferredSize
        {
            get
            {
                var children = Children();
                float along = 0, across = 0;
                foreach (var child in children)
                {
                    var size = SizeOf(child);
                    along += isVertical ? size.y : size.x;
                    across = Mathf.Max(across, isVertical ? size.x : size.y);
                }
                along += spacing * Mathf.Max(0, children.Count - 1);
                return isVertical ? new Vector2(across + padding.horizontal, along + padding.top + padding.bottom)
                    : new Vector2(along + padding.horizontal, across + padding.top + padding.bottom);
            }
        }

        internal override void SetLayout()
        {
            var rect = ((RectTransform)transform).rect;
            float x = rect.xMin + padding.left, y = rect.yMax - padding.top;
            foreach (var child in Children())
            {
                var size = SizeOf(child);
                if (child.GetComponent<LayoutGroup>() != null) child.sizeDelta = size;
                child.localPosition = new Vector3(x + size.x * child.pivot.x, y - size.y * (1 - child.pivot.y), child.localPosition.z);
                if (isVertical) y -= size.y + spacing;
                else x += size.x + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool isVertical { get { return false; } } }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool isVertical { get { return true; } } }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1;
    }

    public static class LayoutRebuilder
    {
        /// <summary>Lays out the groups under the root (the root's first), at once.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (var group in layoutRoot.GetComponentsInChildren<LayoutGroup>())
                group.SetLayout();
        }
    }
}
