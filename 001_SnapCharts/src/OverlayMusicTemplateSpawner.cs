/*
 * On clients only, instantiates the music template once under this object, centres it, and hands
 * its OverlayMusic component this entity and clip.
 */
using UnityEngine;

public class OverlayMusicTemplateSpawner : MonoBehaviour
{
    public GameObject templatePrefab;
    public AudioClip clip;
    public Entity entity;

    OverlayMusic instance;

    // Use this for initialization
    void Start()
    {
        if (!entity.IsClient)
        {
            return;
        }

        if (instance != null)
        {
            return;
        }

        var template = GameObject.Instantiate(templatePrefab, transform);
        instance = template.GetComponent<OverlayMusic>();
        instance.transform.localPosition = Vector3.zero;
        instance.entity = entity;
        instance.source.clip = clip;
    }
}
