using System.Collections.Generic;

namespace SteamTerrain
{
    /// <summary>
    /// The tile sprites of one terrain and edge shape, cliffs apart from the plain tiles.
    /// </summary>
    public class SpriteTileCollection
    {
        public List<SpriteTileDescription> Cliffs = new List<SpriteTileDescription>();
        public List<SpriteTileDescription> Tiles = new List<SpriteTileDescription>();
    }
}
