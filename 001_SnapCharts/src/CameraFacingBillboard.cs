/*
 * Each LateUpdate turns the object to the main camera's rotation, so it always faces the view
 * plane.
 */
using UnityEngine;

public class CameraFacingBillboard : MonoBehaviour
{
	Camera camera;

	private void LateUpdate()
	{
		if (camera == null)
		{
			camera = Camera.main;
		}

		transform.LookAt(transform.position + camera.transform.rotation * Vector3.forward,
			camera.transform.rotation * Vector3.up);
	}
}
