/// <summary>
/// One portrait picker entry; isPortrait matches portraits by string form and rejects nulls.
/// </summary>
public class UGUIPortraitSelectorItem : UGUIBase
{
    public Portrait portrait;

    public bool isPortrait(Portrait otherPortrait)
    {
        if( portrait == null || otherPortrait == null)
        {
            return false;
        }
       
        return  portrait.ToString() == otherPortrait.ToString();
    }
}
