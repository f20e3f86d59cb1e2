/*
 * Keeps the object at its Awake world rotation by reapplying that rotation every LateUpdate.
 */
using UnityEngine;

public class LockRotation : MonoBehaviour
{
    private Quaternion rotation;
    
    void Awake()
    {
        this.rotation = this.transform.rotation;
    }

    void LateUpdate()
    {
        this.transform.rotation = this.rotation;
    }
}
