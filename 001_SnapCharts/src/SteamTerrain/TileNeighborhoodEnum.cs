using UnityEngine;

namespace SteamTerrain
{
	/// <summary>
	/// A list of all the possible variants of four adjacent tiles, represented as bits.
	/// </summary>
	public enum TileNeighborhoodEnum
	{
		Empty,
		InsideLeft,
		InsideTop,
		TopLeft,
		InsideBottom,
		BottomLeft,
		SplitTopBottom,
		OutsideLeft,
		InsideRight,
		SplitLeftRight,
		TopRight,
		OutsideTop,
		BottomRight,
		OutsideBottom,
		OutsideRight,
		Center

	}
}
