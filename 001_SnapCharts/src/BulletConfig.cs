/*
 * Holds a bullet's visual settings: collider and sprite geometry, colour, and spin and pulse
 * rates. CacheSprite loads the sprite from Resources under "Bullets/"; SpriteReference returns the
 * last loaded sprite and null before the first load.
 */
using UnityEngine;

public class BulletConfig
{
    public string name;
    public Vector2 colliderSize = Vector2.zero;
    public Vector2 colliderOffset = Vector2.zero;
    public Vector2 spriteOffset = Vector2.zero;
    public Vector2 spriteScale = Vector2.one;
    public Color spriteColor = Color.black;
    public string sprite;
    public bool shouldFaceCamera;
    public float rotationPerSecond;
    public float pulseScaleVariationPct;
    public float pulsesPerSecond;

    private Sprite cachedSprite;

    public void CacheSprite()
    {
        cachedSprite = Resources.Load<Sprite>("Bullets/" + sprite);
    }

    public Sprite SpriteReference
    {
        get
        {
            return cachedSprite;
        }
    }
}
