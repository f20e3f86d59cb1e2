/*
 * Describes one input action binding for display; desc shows the negative-side text and falls back
 * to the positive side when that text is null or empty.
 */
using UnityEngine;
using Rewired;
using Copper;
using VeldeNia.Common;

public struct InputActionInformation
{
    public int actionId;
    public ControllerType controllerType;

    public bool isAxis;
    public string descNegative;
    public string descPositive;

    public string desc
    {
        get
        {
            return string.IsNullOrEmpty(descNegative) ? descPositive : descNegative;
        }
    }

    public override string ToString()
    {
        return string.Format("[controller={0} left={1} right={2}]",
            this.controllerType, this.descNegative, this.descPositive);
    }
}
