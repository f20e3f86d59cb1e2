/// <summary>
/// Explicit Unity layer numbers with no member at 3, 6 or 7. The Server set (20 to 24) and the
/// Mirror set (25 to 29) each repeat Human, AI, HitHuman, HitAI and Wall.
/// </summary>
public enum Layer
{
    Default = 0,
    TransparentFX = 1,
    IgnoreRaycast = 2,
    Water = 4,
    UI = 5,
    Human = 8,
    AI = 9,
    HitHuman = 10,
    HitAI = 11,
    tk2dUI = 12,
    Distortion = 13,
    Terrain = 14,
    Wall = 15,
    _unused_ = 16,
    NexusGround = 17,
	GreenTeam = 18,
	CloudClearer = 19,
    Human_Server = 20,
    AI_Server = 21,
    HitHuman_Server = 22,
    HitAI_Server = 23,
    Wall_Server = 24,
	Human_Mirror = 25,
	AI_Mirror = 26,
	HitHuman_Mirror = 27,
	HitAI_Mirror = 28,
	Wall_Mirror = 29
}
