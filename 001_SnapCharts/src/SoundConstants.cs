/*
 * Holds the UI audio bus name for shared use across code.
 */
using UnityEngine;

static class SoundConstants
{
    public static readonly string UI_BUS = "UI";
}
