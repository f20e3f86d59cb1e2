/*
 * Copies Mat per instance on Awake and blits each rendered camera image through that copy.
 */
using UnityEngine;

public class PostprocessingEffect : MonoBehaviour {	
  public Material Mat;
  public Material MatUsed;

	private void Awake() {
    MatUsed = Object.Instantiate(Mat);
  }

  private void OnRenderImage(RenderTexture source, RenderTexture destination) {
    Graphics.Blit(source, destination, MatUsed);
  }
} // PostprocessingEffect
