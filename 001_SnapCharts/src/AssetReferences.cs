/*
 * Keeps the first instance as the global Instance; any later copy destroys its own GameObject.
 */
using UnityEngine;

public class AssetReferences : MonoBehaviour
{
    public static AssetReferences Instance;
    public TextureCatalog LiveryTextureCatalog;

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }
}
