/*
 * Distinguishes sprite terrain elements from placeholders; Sprite is zero.
 */
namespace SteamTerrain
{
    public enum ElementType
    {
        Sprite, Placeholder
    }
}
