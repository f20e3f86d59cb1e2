/*
 * Contract for a meter UI element with arc, width, length, radius, colours and visibility.
 * SetFullness sets the fill level and animates loss unless animateLoss is passed as false.
 */
using UnityEngine;

public interface IStatMeter
{
    float HalfArcSize { get; set; }
    float Width { get; set; }
    float Length { get; set; }

    Color BackColor { get; set; }
    Color FrontColor { get; set; }
    void Setup();
    float GetFullness();
    void SetFullness(float value, bool animateLoss = true);
    void SetVisible(bool visible);
    Transform transform { get; }
    float Radius { get; set; }
}
