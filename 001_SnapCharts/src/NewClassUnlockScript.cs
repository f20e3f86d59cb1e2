/*
 * Fills in a class-unlock display from a PlayerClassConfig. The header and class name come from
 * TextMachine, and the portrait sprite is copied from the prefab registered under config.portrait
 * in the ClassPortraits pool.
 */
using UnityEngine;
using VeldeNia.Common;
using PathologicalGames;
using DarkConfig;
using TMPro;


public class NewClassUnlockScript : MonoBehaviour
{
    public TextMeshPro Header;
    public TextMeshPro ClassName;

    public SpriteRenderer ClassPortrait;

    [HideInInspector]
    public RectTransform transform;

    void Awake()
    {
        transform = GetComponent<RectTransform>();
    }

    void OnDespawned()
    {

    }

    public void Init(PlayerClassConfig config)
    {

        Header.text = TextMachine.GetUI("unlock_header", false);
        ClassName.text = TextMachine.GetPlaneClassName(config.id);

        // Without a portrait name, the renderer is hidden and a warning is logged, so a sprite set
        // by an earlier Init is not shown.
        if (config.portrait != null)
        {
            var portrait_parent = PoolManager.Pools["ClassPortraits"].prefabs[config.portrait];
            var portrait = portrait_parent.GetComponent<SpriteRenderer>();
            ClassPortrait.sprite = portrait.sprite;
            ClassPortrait.enabled = true;
        }
        else
        {
            Jot.Warn("Missing portrait for", ClassName.text);
            ClassPortrait.enabled = false;
        }
    }
}
