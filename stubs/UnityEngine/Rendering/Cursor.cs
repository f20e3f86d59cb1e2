// Stand-ins for UnityEngine.Cursor and ScreenCapture on a machine with no display: the cursor holds its
// settings; a screen capture is blank (black), as nothing draws (not Unity's code).
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class ScreenCapture
    {
        public enum StereoScreenCaptureMode { LeftEye = 1, RightEye = 2, BothEyes = 3 }

        /// <summary>The screen at superSize times its resolution.</summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int scale = Mathf.Max(1, superSize);
            var tex = new Texture2D(Screen.width * scale, Screen.height * scale);
            tex.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            return tex;
        }

        public static Texture2D CaptureScreenshotAsTexture(StereoScreenCaptureMode stereoCaptureMode) { return CaptureScreenshotAsTexture(1); }
    }
}
