/*
 * Base for UI list entries that pass index, setup and callbacks through to a UICoreControl found
 * in their children, or, when HasNoControlOnlyIndex is set, simply keep an index of their own.
 * Control is found again on every access; it logs an error and returns null in index-only mode or
 * when no child control exists.
 */
using System;
using UnityEngine;

public class UGUIBase : MonoBehaviour
{
    /// <summary>
    /// When true, no UICoreControl is used: Setup only stores the index, HasCallback is false and
    /// TriggerCallback does nothing.
    /// </summary>
    public bool HasNoControlOnlyIndex = false;
    private int indexWithoutControl = 0;

    public int Index
    {
        get
        {
            if (HasNoControlOnlyIndex) {
                return indexWithoutControl;
            }
            return this.Control.Index;
        }
    }

    public UICoreControl Control
    {
        get
        {
            if (HasNoControlOnlyIndex) {
                Debug.LogErrorFormat(gameObject, "Control does not have a UICoreControl in {0}", gameObject);
                return null;
            }
            // Searched anew on each access rather than cached, so entries added or removed later
            // are seen.
            UICoreControl control = base.GetComponentInChildren<UICoreControl>();
            if (control == null) {
                Debug.LogErrorFormat(gameObject, "Missing UICoreControl in {0}", gameObject);
                return null;
            }
            return control;
        }
    }

    public virtual void Setup(int index, Action<UGUIEvent, int> cb)
    {
        if (HasNoControlOnlyIndex) {
            this.indexWithoutControl = index;
        } else {
            this.Control.Setup(index, cb);
        }
    }

    public virtual void Cleanup()
    {
    }

    public bool HasCallback
    {
        get
        {
            if (HasNoControlOnlyIndex) {
                return false;
            }
            // A missing control logs an error and yields false rather than throwing.
            return null != this.Control && this.Control.HasCallback;
        }
    }

    public void TriggerCallback(UGUIEvent evt, int idx)
    {
        if (!HasNoControlOnlyIndex && null != this.Control)
        {
            this.Control.TriggerCallback(evt, idx);
        }
    }
}
