/// <summary>
/// Six layers, Human at 0 through GreenTeam at 5; these numbers differ from those in Layer.
/// </summary>
public enum GameLayer
{
    Human = 0,
    AI,
    HitHuman,
    HitAI,
    Wall,
    GreenTeam
}
