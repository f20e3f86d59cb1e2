using UnityEngine;

/// <summary>
/// There's no built-in callback for when FixedUpdate is over, so this separate
/// component's FixedUpdate reports the end of each fixed step to the PerfMonitor
/// on the same object.
/// </summary>
[RequireComponent(typeof(PerfMonitor))]
public class PerfMonitorEndOfFrame : MonoBehaviour
{
    PerfMonitor perfMon;

    void Awake()
    {
        perfMon = gameObject.GetComponent < PerfMonitor >();
    }

    void FixedUpdate()
    {
        // Only correct if this FixedUpdate runs after the other scripts' FixedUpdate in execution
        // order.
        perfMon.FixedUpdateEndOfFrame();
    }
}
