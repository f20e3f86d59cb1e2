/*
 * Runs in edit and play mode, keeping this object pinned beside a TextMesh at a point scaled by
 * the text's measured width.
 */
using UnityEngine;
using VeldeNia.Common;

[ExecuteInEditMode]
public class AlignToTextMesh : MonoBehaviour {

	public TextMesh TextMesh;
	public Vector3 WorldOffset = new Vector3(0,0,0);
	public Vector3 LocalOffset = new Vector3(1,0,0);

	[Tooltip("Text width gets multiplied by this to calculate the base local position")]
	public Vector3 Multiplier = new Vector3(-0.5f,0,0);

	string lastText;
	float lastWidth;

	void Update () {

		if (TextMesh == null)
			return;

		float width = GetWidth(TextMesh);
		// With the defaults, width 4 gives the local point (-2,0,0) + (1,0,0) = (-1,0,0), which is
		// converted to world space before WorldOffset is added.
		this.transform.position = TextMesh.transform.TransformPoint(Multiplier * width + LocalOffset) + WorldOffset;

	}

	public float GetWidth(TextMesh mesh) {

		if (mesh == null)
			return 0f;

		if (lastText == mesh.text)
			return lastWidth;

		lastText = mesh.text;
		lastWidth = mesh.CalculateWidth();

		return lastWidth;
	}
	
}
