/*
 * Turns the object in proportion to how far it moved: each LateUpdate rotates it by
 * rotationByDistanceTraveled times the distance since the previous frame. On the first frame that
 * distance is zero.
 */
using UnityEngine;

public class RotateByDistance : MonoBehaviour
{
    public Vector3 rotationByDistanceTraveled;
    private Vector3 lastPosition;
    private bool isLastPositionSet;

    private void LateUpdate()
    {
        if(!isLastPositionSet) {
            lastPosition = transform.position;
            isLastPositionSet = true;
        }
        float distance = Vector3.Distance(lastPosition, transform.position);
        transform.Rotate(rotationByDistanceTraveled * distance);
        lastPosition = transform.position;
    }
}
