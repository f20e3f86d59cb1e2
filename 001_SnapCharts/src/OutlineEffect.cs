/*
 * Draws an outline around each object in the static Outlines set. Start builds a hidden child
 * camera, a command buffer and a single-channel mask texture. Update recreates the mask whenever
 * the main camera's pixel size changes. OnPreRender fills the buffer with solid-white draws of
 * every registered renderer and renders the hidden camera into the mask before the main camera
 * renders. OnRenderImage then blits the mask through the outline shader, with the scene image
 * bound as _SceneTex. Outlines is static, so every OutlineEffect instance draws the same set.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public class OutlineEffect : MonoBehaviour
{
	[SerializeField]
	Shader SolidWhiteShader;

	[SerializeField]
	Shader PostOutlineShader;

	public static readonly HashSet<Outline> Outlines = new HashSet<Outline>();

	public Color OutlineColor;

	[Range(1, 20)]
	public int Width = 2;

	[Range(0, 1)]
	public float Softness;

	Camera AttachedCamera;
	Camera TempCam;
	Material SolidWhite;
	Material Post_Mat;

	static readonly int Prop_SceneTex = Shader.PropertyToID("_SceneTex");
	static readonly int Prop_OutlineColor = Shader.PropertyToID("_OutlineColor");
	static readonly int Prop_Iterations = Shader.PropertyToID("_Iterations");
	static readonly int Prop_Softness1 = Shader.PropertyToID("_Softness");

	UnityEngine.Rendering.CommandBuffer commandBuffer;

	RenderTexture renderTexture;


	// Use this for initialization
	void Start()
	{
		// Shaders left unset in the inspector are loaded by name from a Resources folder.
		if (SolidWhiteShader == null)
		{
			SolidWhiteShader = Resources.Load<Shader>("SolidWhite");
		}

		if (PostOutlineShader == null)
		{
			PostOutlineShader = Resources.Load<Shader>("PostOutline");
		}

		AttachedCamera = GetComponent<Camera>();
		Post_Mat = new Material(PostOutlineShader);

		// R8 keeps one 8-bit channel, which is enough for a white-on-black coverage mask. Zero
		// depth bits means no depth buffer.
		renderTexture = new RenderTexture(AttachedCamera.pixelWidth,
			AttachedCamera.pixelHeight, 0,
			RenderTextureFormat.R8);
		renderTexture.Create();

		commandBuffer = new UnityEngine.Rendering.CommandBuffer();
		commandBuffer.SetRenderTarget(renderTexture);

		// The helper camera is parented at zero local offset and rotation, so it sees exactly what
		// the main camera sees.
		TempCam = new GameObject("Outline Camera").AddComponent<Camera>();
		var camTrans = TempCam.transform;
		camTrans.SetParent(transform, false);
		camTrans.localPosition = Vector3.zero;
		camTrans.localRotation = Quaternion.identity;

		TempCam.CopyFrom(AttachedCamera);
		TempCam.clearFlags = CameraClearFlags.SolidColor;
		TempCam.backgroundColor = Color.black;
		TempCam.renderingPath = RenderingPath.Forward;
		TempCam.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.BeforeImageEffects, commandBuffer);

		TempCam.targetTexture = renderTexture;
		// Disabled so Unity never renders it by itself; it renders only through the Render call in
		// OnPreRender.
		TempCam.enabled = false;

		// Seeds the shared set with the Outline components that exist when Start runs.
		var outlines = FindObjectsOfType<Outline>();
		foreach (var outline in outlines)
		{
			Outlines.Add(outline);
		}

		SolidWhite = new Material(SolidWhiteShader) { hideFlags = HideFlags.HideAndDontSave };
	}

	private void Update()
	{
		// A changed viewport size, such as a window resize, would otherwise leave the mask out of
		// step with the scene image it is combined with.
		if (renderTexture.width != AttachedCamera.pixelWidth ||
			renderTexture.height != AttachedCamera.pixelHeight)
		{
			renderTexture.Release();

			renderTexture = new RenderTexture(AttachedCamera.pixelWidth, AttachedCamera.pixelHeight, 0, RenderTextureFormat.R8);

			TempCam.targetTexture = renderTexture;
			commandBuffer.SetRenderTarget(renderTexture);
		}
	}

	public void OnPreRender()
	{
		if (commandBuffer == null)
		{
			return;
		}

		// The camera settings are copied again each frame to follow changes to the main camera.
		// CopyFrom also overwrites the clear, background, path and target settings, so they are
		// set again after it.
		TempCam.CopyFrom(AttachedCamera);
		TempCam.clearFlags = CameraClearFlags.SolidColor;
		TempCam.backgroundColor = Color.black;
		TempCam.renderingPath = RenderingPath.Forward;
		// A culling mask of 0 renders no scene objects, so only the command buffer's draws reach
		// the mask.
		TempCam.cullingMask = 0;

		TempCam.targetTexture = renderTexture;

		// The buffer is rebuilt from scratch every frame, so objects added to or removed from the
		// set take effect on the next frame.
		commandBuffer.Clear();

		foreach (var outline in Outlines)
		{
			// Destroyed Unity objects compare equal to null and are skipped.
			if (outline == null)
			{
				continue;
			}

			// Submesh 0 is drawn here, which is why both loops below start at 1.
			commandBuffer.DrawRenderer(outline.Renderer, SolidWhite, 0, 0);
			if (outline.mesh && outline.mesh.sharedMesh)
			{
				for (int i = 1; i < outline.mesh.sharedMesh.subMeshCount; i++)
				{
					commandBuffer.DrawRenderer(outline.Renderer, SolidWhite, i);
				}
			}
			if (outline.skinnedMeshRenderer && outline.skinnedMeshRenderer.sharedMesh)
			{
				for (int i = 1; i < outline.skinnedMeshRenderer.sharedMesh.subMeshCount; i++)
				{
					commandBuffer.DrawRenderer(outline.Renderer, SolidWhite, i);
				}
			}
		}

		// Renders immediately, before the main camera draws, so the mask is ready when
		// OnRenderImage runs.
		TempCam.Render();
	}

	private void OnDestroy()
	{
		renderTexture.Release();
	}

	private void OnRenderImage(RenderTexture source, RenderTexture destination)
	{
		Post_Mat.SetTexture(Prop_SceneTex, source);
		Post_Mat.SetColor(Prop_OutlineColor, OutlineColor);
		Post_Mat.SetInt(Prop_Iterations, Width);
		Post_Mat.SetFloat(Prop_Softness1, Softness);

		// The mask is the blit source, so it becomes the shader's main texture.
		Graphics.Blit(renderTexture, destination, Post_Mat);
	}
}
