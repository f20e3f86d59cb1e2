/// <summary>
/// Plain struct of plane and pilot xp and level figures, including the pilot level before and
/// after.
/// </summary>
public struct PlayerDeathStats
{
    public int planeXp;
    public int planeLevel;
    public string planeClassName;
    public int pilotLevelBefore;
    public int pilotLevelAfter;
    public int pilotXpDelta;
    public int pilotXpTotal;
}
