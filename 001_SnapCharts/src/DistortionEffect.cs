using UnityEngine;

public class DistortionEffect : MonoBehaviour {
  public PostprocessingEffect FX;
  public Camera MainCamera;
  public Camera DistortionCamera;

  private RenderTexture DistortionTexture;

  /// <summary>
  /// Start runs after Awake on objects active at load, so FX.MatUsed already exists.
  /// </summary>
  void Start() {
    UpdateDistortionTexture();
  }

  void Update () {
    // Recreate the render texture if the screen size changes.
    if (DistortionTexture == null || DistortionTexture.width != MainCamera.pixelWidth || DistortionTexture.height != MainCamera.pixelHeight) {
      // Update our shader to use the new render texture.
      UpdateDistortionTexture();
    }
  }

  void UpdateDistortionTexture() {
    RenderTexture previous = DistortionTexture;
    // A zero-sized camera cannot back a render texture. With a null targetTexture the distortion
    // camera renders to the screen.
    if (MainCamera.pixelWidth == 0 || MainCamera.pixelHeight == 0) {
      DistortionTexture = null;
    }
    else {
      DistortionTexture = new RenderTexture(MainCamera.pixelWidth, MainCamera.pixelHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
      
      // Update our shader to use the new render texture.
      FX.MatUsed.SetTexture("_DistortTex", DistortionTexture);
    }
    DistortionCamera.targetTexture = DistortionTexture;
    if (previous != null) {
      Destroy(previous);
    }
  }

  void OnDestroy() {
    if (DistortionCamera != null && DistortionCamera.targetTexture == DistortionTexture) {
      DistortionCamera.targetTexture = null;
    }
    if (DistortionTexture != null) {
      Destroy(DistortionTexture);
    }
  }
} // DistortionEffect
