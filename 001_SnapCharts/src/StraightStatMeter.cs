using UnityEngine;

/// <summary>
/// A stat meter drawn as a straight bar under the unit: Back is the whole bar, Front the filled
/// part, whose sprite has its pivot at the left end.
/// </summary>
public class StraightStatMeter : StatMeter
{
    public SpriteRenderer Back;
    public SpriteRenderer Front;

    protected override void Apply()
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
