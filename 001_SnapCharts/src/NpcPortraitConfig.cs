/// <summary>
/// A portrait shown with an NPC's dialogue; image names a sprite under Resources/NPCPortraits.
/// </summary>
public class NpcPortraitConfig
{
    public string image;
    public bool friendly;
}
