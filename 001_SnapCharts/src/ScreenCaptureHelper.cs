/// <summary>
/// Maps the two capture type names to MIME types: gif becomes image/gif and screenshot becomes
/// image/jpeg. Any other string, including null, gets application/octet-stream.
/// </summary>
public static class ScreenCaptureHelper
{
    public const string TYPE_GIF = "gif";
    public const string TYPE_SCREENSHOT = "screenshot";

    public static string GetMimeOfType(string type) 
    {
        switch(type) 
        {
            case ScreenCaptureHelper.TYPE_GIF: return "image/gif";
            case ScreenCaptureHelper.TYPE_SCREENSHOT: return "image/jpeg";
        }

        return "application/octet-stream";
    }
}
