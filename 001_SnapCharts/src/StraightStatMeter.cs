using UnityEngine;

/// <summary>
/// A stat meter drawn as a straight bar under the unit: Back is the whole bar, Front the filled
/// part, whose sprite has its pivot at the left end. A loss drains the front at LossSpeed; a gain
/// shows at once.
/// </summary>
public class StraightStatMeter : MonoBehaviour, IStatMeter
{
    public SpriteRenderer Back;
    public SpriteRenderer Front;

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
    /// Kept for the meter interface; a straight bar has no arc.
    /// </summary>
    public float HalfArcSize { get { return halfArcSize; } set { halfArcSize = value; } }
    public float Width { get { return width; } set { width = value; } }
    public float Length { get { return length; } set { length = value; } }
    /// <summary>
    /// Kept for the meter interface; a straight bar has no radius.
    /// </summary>
    public float Radius { get { return radius; } set { radius = value; } }
    public Color BackColor { get { return backColor; } set { backColor = value; } }
    public Color FrontColor { get { return frontColor; } set { frontColor = value; } }

    /// <summary>
    /// Applies the size and colours that were set.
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
        if (Back != null)
        {
            Back.transform.localScale = new Vector3(length, width, 1f);
            Back.color = backColor;
        }
        if (Front != null)
        {
            Front.transform.localScale = new Vector3(length * shownFullness, width, 1f);
            Front.transform.localPosition = new Vector3(-length / 2f, Front.transform.localPosition.y, Front.transform.localPosition.z);
            Front.color = frontColor;
        }
    }
}
