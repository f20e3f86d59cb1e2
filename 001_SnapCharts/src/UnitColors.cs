/*
 * Holds a palette of unit colors plus three default colors.
 */
using UnityEngine;

public class UnitColors
{
    public Color[] colors;
    public Color defaultColor1;
    public Color defaultColor2;
    public Color defaultColor3;
}
