/*
 * Spins the object by rotationPerSecond, scaled by each frame's time.
 */
using UnityEngine;

public class RotateContinuously : MonoBehaviour
{
    public Vector3 rotationPerSecond;

    private void Update()
    {
        transform.Rotate(rotationPerSecond * Time.deltaTime);
    }
}
