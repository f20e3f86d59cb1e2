/*
 * Moves Child around its parent's local origin. Each physics step pulls it toward the centre in
 * proportion to its distance and adds a sideways push perpendicular to Up. While Child is beyond
 * Radius and moving away, its velocity is damped by BrakeFactor.
 */
using UnityEngine;

public class FlyAroundCenter : MonoBehaviour
{
    public GameObject Child;
    public float Radius;
    public float Acceleration;
    public float SpeedOrtho;
    public float BrakeFactor = 0.9f;
    public Vector3 StartSpeed;
    public Vector3 Up;
    Vector3 currentSpeed;

    private void OnEnable()
    {
        if (this.Child == null)
        {
            return;
        }

        TransformExtensions.ResetLocalSpace(this.Child.transform);
        this.currentSpeed = this.StartSpeed;
    }

    private void FixedUpdate()
    {
        if (this.Child == null)
        {
            return;
        }

        var tr = this.Child.transform;
        Vector3 pos = tr.localPosition;
        Vector3 delta = Vector3.zero - pos;
        // Example: Radius 2, child at (3,0,0) with speed (1,0,0): delta is (-3,0,0), 9 exceeds 4
        // and the dot product is -3, so the speed is scaled by BrakeFactor.
        if (delta.sqrMagnitude > Radius * Radius && Vector3.Dot(delta, currentSpeed) < 0.0f)
        {
            this.currentSpeed *= BrakeFactor;
        }
        Vector3 ortho = Vector3.Cross(delta.normalized, Up.normalized).normalized * SpeedOrtho;
        this.currentSpeed += (delta * Acceleration * Time.deltaTime) + (ortho * Time.deltaTime);
        pos += this.currentSpeed * Time.deltaTime;
        tr.localPosition = pos;
    }

    public void SetActive(bool isActive)
    {
        enabled = isActive;
        // Child is null-checked here, as in OnEnable and FixedUpdate.
        if (this.Child != null)
        {
            TransformExtensions.ResetLocalSpace(this.Child.transform);
        }
    }
}
