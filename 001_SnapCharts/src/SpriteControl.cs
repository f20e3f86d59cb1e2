/*
 * Shows the sprite only while Amount is above 0. Its alpha is the clamped Amount times the alpha
 * read in Awake, so Amount 0.5 halves it.
 */
using VeldeNia.Common;
using UnityEngine;

public class SpriteControl : EffectControl
{
    public SpriteRenderer SpriteRenderer;
    float StartingAlpha = 1f;

    void Awake()
    {
        if (SpriteRenderer == null)
        {
            SpriteRenderer = GetComponent<SpriteRenderer>();
        }
        StartingAlpha = SpriteRenderer.color.a;
    }

    protected override void Update()
    {
        base.Update();

        if (Amount <= 0)
        {
            SpriteRenderer.enabled = false;
            return;
        }
        SpriteRenderer.enabled = true;

        SpriteRenderer.color = SpriteRenderer.color.SetA(Mathf.Clamp01(Amount) * StartingAlpha);
    }
}
