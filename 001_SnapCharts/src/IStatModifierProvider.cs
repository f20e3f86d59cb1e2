/// <summary>
/// Takes plane, pilot and nearby-player levels, and returns multiplicative, additive and
/// post-additive modifiers by stat name.
/// </summary>
public interface IStatModifierProvider
{
    void SetStatModLevels(int planeLevel, int pilotLevel, int nearbyPlayer);
    MultiplicativeStatMod GetMultiplicativeStatModifier(string stat);
    AdditiveStatMod GetAdditiveStatModifier(string stat);
    AdditiveStatMod GetPostAdditiveStatModifier(string stat);
}
