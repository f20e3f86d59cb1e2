// Stand-ins for UnityEngine.Graphics and the command buffers of UnityEngine.Rendering, with the sorting
// group: calls are accepted and nothing draws (not Unity's code).
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeForwardOpaque = 6, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }

    public struct RenderTargetIdentifier
    {
        readonly Texture m_Texture;
        public RenderTargetIdentifier(Texture tex) { m_Texture = tex; }
        public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex); }
    }

    /// <summary>Takes the commands; nothing draws, so nothing carries them out.</summary>
    public class CommandBuffer
    {
        public void Clear() { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
    }

    public class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
    }
}
