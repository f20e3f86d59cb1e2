/*
 * Each LateUpdate, sets the line's first point to this object's position and its last point to the
 * connected object's position; inner points are left unchanged.
 */
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class LineRendererConnector : MonoBehaviour
{
	LineRenderer lineRenderer;
	[SerializeField] Transform connectedObject;

	// Update is called once per frame
	void LateUpdate()
	{
		if(!lineRenderer)
		{
			lineRenderer = GetComponent<LineRenderer>();
		}
		lineRenderer.SetPosition(0, transform.position);
		lineRenderer.SetPosition(lineRenderer.positionCount - 1, connectedObject.transform.position);

	}
}
