using UnityEngine;

namespace SteamTerrain
{
    /// <summary>
    /// One terrain tile sprite with what its name tells: the terrain, whether it is a cliff, the
    /// edge shape it fills and its variant number.
    /// </summary>
    public class SpriteTileDescription
    {
        public Sprite sprite;
        public string terrain;
        public bool isCliff;
        public TileNeighborhoodEnum neighborhood;
        public int variant;

        public SpriteTileDescription(Sprite sprite)
        {
            this.sprite = sprite;
        }
    }
}
