using UnityEngine;

//we need it to execute in edit mode for preview of the effect
[ExecuteInEditMode]
public class ScrollingUVs : MonoBehaviour
{
    public int materialIndex = 0;
    public Vector2 animationPerSecond = Vector2.zero;
    public string textureName = "_MainTex";
    [HideInInspector]
    public bool animateInEditor = true;

    private Vector2 uvOffset = Vector2.zero;
    private float time;
    private Renderer myRenderer;

    void Update()
    {
        UpdateUVs(Time.deltaTime);
    }

    public void UpdateUVs(float deltaTime)
    {
        //get the renderer the first time
        if (myRenderer == null)
        {
            myRenderer = GetComponent<Renderer>();
        }

        //update the offset and pass it to the shader
        time += deltaTime;

        //calculate the offset
        uvOffset = new Vector2((animationPerSecond.x * time % 1), (animationPerSecond.y * time % 1));

        if (myRenderer.enabled)
        {
            // This writes to sharedMaterial, so every renderer that uses the material scrolls
            // together.
            myRenderer.sharedMaterial.SetTextureOffset(textureName, uvOffset);
        }

    }

    void OnDestroy()
    {
        // The offset is put back to zero because changes to a sharedMaterial in the editor
        // otherwise stay in the material asset.
        if (myRenderer != null && myRenderer.enabled)
        {
            myRenderer.sharedMaterial.SetTextureOffset(textureName, Vector2.zero);
        }
    }

    void OnApplicationQuit()
    {
        OnDestroy();
    }
}
