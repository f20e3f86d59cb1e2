using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Helpers over the transform hierarchy.
/// </summary>
public static class TransformExtensions
{
    /// <summary>
    /// Puts t at its parent's origin, unrotated and unscaled.
    /// </summary>
    public static void ResetLocalSpace(this Transform t)
    {
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
    }

    /// <summary>
    /// The first transform named name below t, searching depth-first; null when there is none.
    /// t itself is not a candidate.
    /// </summary>
    public static Transform FindDescendant(this Transform t, string name)
    {
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            if (child.name == name)
                return child;
            Transform found = child.FindDescendant(name);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// True when parent is above t in the hierarchy; t is not its own parent.
    /// </summary>
    public static bool HasParent(this Transform t, Transform parent)
    {
        for (Transform p = t.parent; p != null; p = p.parent)
        {
            if (p == parent)
                return true;
        }
        return false;
    }

    public static bool HasParent(this GameObject go, GameObject parent)
    {
        return parent != null && go.transform.HasParent(parent.transform);
    }

    /// <summary>
    /// Sets layer on go and everything below it.
    /// </summary>
    public static void SetLayerOnChildren(this GameObject go, int layer)
    {
        go.layer = layer;
        Transform t = go.transform;
        for (int i = 0; i < t.childCount; i++)
            t.GetChild(i).gameObject.SetLayerOnChildren(layer);
    }

    /// <summary>
    /// Appends the T components of t and of everything below it, level by level: t's own first,
    /// then its children's, then their children's. Inactive objects are included. results is not
    /// cleared.
    /// </summary>
    public static void GetComponentsInChildrenBFS<T>(this Transform t, List<T> results)
    {
        results.AddRange(t.EnumerateComponentsInChildrenBFS<T>());
    }

    /// <summary>
    /// The same components in a new list.
    /// </summary>
    public static List<T> GetComponentsInChildrenBFS<T>(this Transform t)
    {
        return new List<T>(t.EnumerateComponentsInChildrenBFS<T>());
    }

    /// <summary>
    /// The same components in the same order, found as the enumeration goes.
    /// </summary>
    public static IEnumerable<T> EnumerateComponentsInChildrenBFS<T>(this Transform t)
    {
        var queue = new Queue<Transform>();
        queue.Enqueue(t);
        while (queue.Count > 0)
        {
            Transform current = queue.Dequeue();
            foreach (T component in current.GetComponents<T>())
                yield return component;
            for (int i = 0; i < current.childCount; i++)
                queue.Enqueue(current.GetChild(i));
        }
    }
}
