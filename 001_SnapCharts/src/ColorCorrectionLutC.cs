using UnityEngine;

/// <summary>
/// Colour grading of the camera image through two 3D lookup tables blended by blend (0 gives the
/// first, 1 the second), so the grading can cross-fade between territories. Convert turns a lookup
/// table painted as a strip of square slices into the 3D texture that the shader samples.
/// </summary>
[RequireComponent(typeof(Camera))]
public class ColorCorrectionLutC : MonoBehaviour
{
    public Shader shader;
    public Texture3D converted3DLut;
    public Texture3D converted3DLut2;
    [Range(0f, 1f)]
    public float blend;

    Material material;

    /// <summary>
    /// A strip of N slices of N by N pixels, side by side (N*N wide, N high), becomes an N cubed
    /// texture: slice z holds the blue level z, x the red level and y the green level. A source
    /// of another shape leaves converted as it was.
    /// </summary>
    public static void Convert(Texture2D src2D, ref Texture3D converted)
    {
        int dim = src2D.height;
        if (dim == 0 || src2D.width != dim * dim)
        {
            Debug.LogError("A lookup table strip must be N*N wide and N high, not " + src2D.width + "x" + src2D.height);
            return;
        }
        Color32[] src = src2D.GetPixels32();
        var cube = new Color[dim * dim * dim];
        for (int z = 0; z < dim; z++)
        {
            for (int y = 0; y < dim; y++)
            {
                for (int x = 0; x < dim; x++)
                {
                    cube[x + y * dim + z * dim * dim] = src[y * src2D.width + z * dim + x];
                }
            }
        }
        converted = new Texture3D(dim, dim, dim, TextureFormat.ARGB32, false);
        converted.SetPixels(cube);
        converted.Apply();
    }

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (converted3DLut == null || shader == null)
        {
            Graphics.Blit(source, destination);
            return;
        }
        if (material == null)
        {
            material = new Material(shader);
        }
        material.SetTexture("_ClutTex", converted3DLut);
        material.SetTexture("_ClutTex2", converted3DLut2 != null ? converted3DLut2 : converted3DLut);
        material.SetFloat("_Blend", blend);
        material.SetFloat("_Scale", (converted3DLut.width - 1f) / converted3DLut.width);
        material.SetFloat("_Offset", 1f / (2f * converted3DLut.width));
        Graphics.Blit(source, destination, material);
    }
}
