using System.Collections.Generic;

/// <summary>
/// A player's social relations as the server keeps them: for each other account, what it is to
/// the player (FriendType), and the accounts the player muted, a mute standing beside a
/// friendship or a block.
/// </summary>
public class FriendData
{
    public Dictionary<GeneralID, FriendType> relations = new Dictionary<GeneralID, FriendType>();
    public HashSet<GeneralID> muted = new HashSet<GeneralID>();

    /// <summary>Muted mutes the account; another relation takes the place of the one it had.</summary>
    public void Set(GeneralID accountId, FriendType relation)
    {
        if (relation == FriendType.Muted)
        {
            muted.Add(accountId);
        }
        else
        {
            relations[accountId] = relation;
        }
    }

    /// <summary>False when the account hadn't that relation.</summary>
    public bool Remove(GeneralID accountId, FriendType relation)
    {
        if (relation == FriendType.Muted)
        {
            return muted.Remove(accountId);
        }
        FriendType kept;
        return relations.TryGetValue(accountId, out kept) && kept == relation && relations.Remove(accountId);
    }
}
