using UnityEngine;
using RibbonKit;

/// <summary>
/// A stat meter drawn as an arc around the unit: Back is the whole arc, Front the filled part,
/// both centred on the top. A loss drains the front at LossSpeed; a gain shows at once.
/// </summary>
public class CircleStatMeter : MonoBehaviour, IStatMeter
{
    public CircularMeter Back;
    public CircularMeter Front;

    [SerializeField] float halfArcSize = 1f;
    [SerializeField] float width = 0.3f;
    [SerializeField] float length = 1f;
    [SerializeField] float radius = 1f;
    [SerializeField] Color backColor = Color.black;
    [SerializeField] Color frontColor = Color.white;

    /// <summary>
    /// Fullness lost per second while a loss is shown.
    /// </summary>
    public float LossSpeed = 1f;

    float fullness = 1f;
    float shownFullness = 1f;

    /// <summary>
    /// Half the arc's angle in radians; PI makes a full ring.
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

    void Apply()
    {
        float top = Mathf.PI / 2f;
        SetArc(Back, top - halfArcSize, top + halfArcSize, backColor);
        SetArc(Front, top - halfArcSize, top - halfArcSize + 2f * halfArcSize * shownFullness, frontColor);
    }

    void SetArc(CircularMeter arc, float start, float end, Color color)
    {
        if (arc == null)
        {
            return;
        }
        arc.Radius = radius;
        arc.Width = width;
        arc.StartAngle = start;
        arc.EndAngle = end;
        arc.MainColor = color;
        arc.Refresh();
    }
}
