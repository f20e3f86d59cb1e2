/*
 * Displays one skill effect as an icon plus a fill bar that shrinks through the effect's active
 * time and then through its cooldown. Init loads the sprite from Resources, records the timings
 * and plays a short scale punch. Update redraws the bar each frame, but only for effects that have
 * timings. The stored effect and mod let the owning list compare this icon against current
 * effects.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using VeldeNia.Common;

public class UGUISkillInfoIcon : MonoBehaviour {

    [SerializeField]
    private Image Icon;
    private Sprite iconUnknown;
    
    [SerializeField]
    private Image Bar;

    [SerializeField]
    private Color IconColorNormal;
    [SerializeField]
    private Color IconColorCooldown;
    
    [SerializeField]
    private Color BarColorNormal;
    [SerializeField]
    private Color BarColorCooldown;

    UGUISkillInfo.SkillEffectIcon skillEffectIcon;
    SkillModConfig mod;
    string icon;
    float barTimeStart;
    float barTimeExpires;
    float barTimeCooldownFinished;

    [HideInInspector]
    public RectTransform transform;

    void Awake()
    {
        transform = GetComponent<RectTransform>();

        // The sprite set in the prefab is kept as the image for effects with no icon name or a
        // name that fails to load.
        iconUnknown = Icon.sprite;
    }

    public void Init(UGUISkillInfo.SkillEffectIcon sei)
    {
        skillEffectIcon = sei;
        mod = sei.mod;
        icon = sei.icon;

        Sprite iconSprite = icon == null ? iconUnknown : Resources.Load<Sprite>("SkillIcons/" + icon);
        if (iconSprite == null)
            iconSprite = iconUnknown;
        Icon.sprite = iconSprite;
        Icon.color = IconColorNormal;

        if (sei.timeStart.HasValue && sei.timeExpires.HasValue)
        {
            Bar.gameObject.SetActive(true);
            barTimeStart = sei.timeStart.Value;
            barTimeExpires = sei.timeExpires.Value;
            if (sei.timeCooldownFinished.HasValue)
                barTimeCooldownFinished = sei.timeCooldownFinished.Value;
        }
        else
        {
            Bar.gameObject.SetActive(false);
            barTimeStart = -1;
            barTimeExpires = -1;
            barTimeCooldownFinished = -1;
        }

        // Tweens are killed by the transform id before the scale is reset. This stops an earlier
        // punch from leaving a reused icon at the wrong size.
        DOTween.Kill(transform);
        transform.localScale = Vector3.one;
        transform.DOPunchScale((Vector2.one * 0.3f).XYZ(), 0.25f, 2).SetId(transform);
    }
    
    void UpdateBar()
    {
        if (barTimeStart < 0 || barTimeExpires < 0)
            return;
        
        float v;
        if (Time.time < barTimeExpires)
        {
            // Fraction of the active time elapsed. For example, start 10, expiry 14 and time 11
            // give v = 0.25, which draws a bar 75% full.
            v = (Time.time - barTimeStart) / (barTimeExpires - barTimeStart);
            Icon.color = IconColorNormal;
            Bar.color = BarColorNormal;
        }
        else if (Time.time < barTimeCooldownFinished)
        {
            v = (Time.time - barTimeExpires) / (barTimeCooldownFinished - barTimeExpires);
            Icon.color = IconColorCooldown;
            Bar.color = BarColorCooldown;
        }
        else
        {
            v = 1f;
        }

        // Clamping keeps times outside the span from overfilling or inverting the bar.
        if (v < 0f)
            v = 0f;
        else if (v > 1f)
            v = 1f;
        
        Bar.fillAmount = 1 - v;
    }

    void Update()
    {
        if (barTimeStart >= 0f)
            UpdateBar();
    }

    public UGUISkillInfo.SkillEffectIcon GetSkillEffectIcon()
    {
        return skillEffectIcon;
    }

    public SkillModConfig GetMod()
    {
        return mod;
    }

    public string GetIcon()
    {
        return icon;
    }
}
