/*
 * Reapplies, after every frame's updates, the world rotation the object had in Awake.
 */
using UnityEngine;

public class FixRotation : MonoBehaviour
{
    Quaternion rotation;

    private void Awake()
    {
        this.rotation = transform.rotation;
    }

    private void LateUpdate()
    {
        transform.rotation = this.rotation;
    }
}
