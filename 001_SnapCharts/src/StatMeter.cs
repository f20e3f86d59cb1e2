using UnityEngine;

/// <summary>
/// What the stat meters share: the shape and colours they are given, and the fullness they show. A
/// loss drains the shown fullness at LossSpeed; a gain shows at once. Each meter draws it in Apply.
/// </summary>
public abstract class StatMeter : MonoBehaviour, IStatMeter
{
    [SerializeField] protected float halfArcSize = 1f;
    [SerializeField] protected float width = 0.3f;
    [SerializeField] protected float length = 1f;
    [SerializeField] protected float radius = 1f;
    [SerializeField] protected Color backColor = Color.black;
    [SerializeField] protected Color frontColor = Color.white;

    /// <summary>
    /// Fullness lost per second while a loss is shown.
    /// </summary>
    public float LossSpeed = 1f;

    float fullness = 1f;
    protected float shownFullness = 1f;

    /// <summary>
    /// Half the arc's angle in radians, for the round meter; PI makes a full ring.
    /// </summary>
    public float HalfArcSize { get { return halfArcSize; } set { halfArcSize = value; } }
    public float Width { get { return width; } set { width = value; } }
    public float Length { get { return length; } set { length = value; } }
    public float Radius { get { return radius; } set { radius = value; } }
    public Color BackColor { get { return backColor; } set { backColor = value; } }
    public Color FrontColor { get { return frontColor; } set { frontColor = value; } }

    /// <summary>
    /// Applies the shape and colours that were set.
    /// </summary>
    public void Setup()
    {
        Apply();
    }

    public float GetFullness()
    {
        return fullness;
    }

    public void SetFullness(float value, bool animateLoss = true)
    {
        fullness = Mathf.Clamp01(value);
        if (!animateLoss || fullness > shownFullness)
        {
            shownFullness = fullness;
        }
        Apply();
    }

    public void SetVisible(bool visible)
    {
        gameObject.SetActive(visible);
    }

    void Update()
    {
        if (shownFullness > fullness)
        {
            shownFullness = Mathf.MoveTowards(shownFullness, fullness, LossSpeed * Time.deltaTime);
            Apply();
        }
    }

    protected abstract void Apply();
}
