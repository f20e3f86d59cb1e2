/*
 * Keeps hex strings for colors in a cache of up to 1000 entries, making each from the color's
 * 32-bit form.
 */
using UnityEngine;
using VeldeNia.Common;

public class HexColorCache : StringCache<Color>
{
    public static HexColorCache Instance = new HexColorCache(1000);

    public HexColorCache(int maxCapacity) : base(maxCapacity)
    {
    }

    public override string GenerateValue(Color color)
    {
        return ((Color32)color).ColorToHex();
    }
}
