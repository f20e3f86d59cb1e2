/*
 * Moves its object by movePerSecond each frame, scaled by frame time, in local or world space as
 * useLocalPosition selects.
 */
using UnityEngine;

public class TranslateContinuously : MonoBehaviour
{

    public Vector3 movePerSecond;
    public bool useLocalPosition;

    void Update()
    {
        if (useLocalPosition)
        {
            transform.localPosition += movePerSecond * Time.deltaTime;
        }
        else
        {
            transform.position += movePerSecond * Time.deltaTime;
        }
    }
}
