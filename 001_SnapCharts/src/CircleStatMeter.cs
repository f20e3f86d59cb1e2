using UnityEngine;
using RibbonKit;

/// <summary>
/// A stat meter drawn as an arc around the unit: Back is the whole arc, Front the filled part,
/// both centred on the top.
/// </summary>
public class CircleStatMeter : StatMeter
{
    public CircularMeter Back;
    public CircularMeter Front;

    protected override void Apply()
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
