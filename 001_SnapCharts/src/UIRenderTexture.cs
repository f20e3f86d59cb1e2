/*
 * Each LateUpdate, renders Camera into a RenderTexture sized to this RawImage's rect and shows it
 * on the RawImage. The texture is released and rebuilt when the integer size changes, and released
 * on destroy.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(RawImage))]
public class UIRenderTexture : MonoBehaviour
{
	public Camera Camera;
	RawImage rawImage;
	RectTransform rectTransform;
	RenderTexture tex;
	int lastW, lastH;

	void Awake()
	{
		rawImage = GetComponent<RawImage>();
		rectTransform = GetComponent<RectTransform>();
	}

	void LateUpdate()
	{
		Refresh();
	}

	public void Refresh()
	{
		if (Camera == null)
			return;

		// Sizes are truncated, so a width of 100.7 becomes 100.
		int w = (int)rectTransform.rect.width;
		int h = (int)rectTransform.rect.height;

		if (tex != null)
		{
			if (lastW != w || lastH != h)
			{
				tex.Release();
				tex = null;
				lastW = w;
				lastH = h;
			}
		}
		
		// A zero or negative size creates no texture, and the method returns before rendering.
		if (tex == null && w > 0 && h > 0)
		{
			tex = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
			tex.Create();
		}

		if (tex == null)
			return;
		
		Camera.forceIntoRenderTexture = true;
		Camera.targetTexture = tex;
		rawImage.texture = tex;
		// The camera renders on demand every time Refresh runs.
		Camera.Render();
	}

	void OnDestroy()
	{
		if (tex != null)
		{
			tex.Release();
			tex = null;
		}
	}
}
