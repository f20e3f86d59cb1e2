using System;
using UnityEngine;

public class PlaneDecorator : MonoBehaviour
{
	public string Art; // Mandatory.

	public float BoundsStandard;

	public float Scale;
	public Color Tint;

	public string LiverySuffix;

	public Color DecorationColor1;
	public Color DecorationColor2;
	public Color DecorationColor3;
	public string Livery;
	public short NormalTrailId;
	public short SuperTrailId;

	// Debug testing purposes. Allows you to modify values after Start and rebuild the UI. But careful of
	// object allocations during Update or a GC slowdown.
	public bool UpdateInUpdateForTesting;

	Transform planeChild;

	void Start()
	{
		Setup();
	}

	void OnDestroy()
	{
		Teardown();
	}

	void Setup()
	{
		var decoration = new Decoration
		{
			color1 = DecorationColor1,
			color2 = DecorationColor2,
			color3 = DecorationColor3,
			livery = Livery,
			normalTrailId = NormalTrailId,
			superTrailId = SuperTrailId,
		};

		// The decoration is rebuilt from the current fields, so inspector edits apply on the next
		// Setup.
		planeChild = UGUIPlaneListItem.SetupPlaneIcon(transform, Art, BoundsStandard, Scale, Tint, decoration, LiverySuffix);
	}

	void Teardown()
	{
		UGUIPlaneListItem.TeardownPlaneIcon(planeChild);
	}

	void Update()
	{
		if (UpdateInUpdateForTesting)
		{
			// The old icon is torn down first, so each per-frame rebuild replaces it rather than
			// adding another.
			Teardown();
			Setup();
		}
	}
}
