using System.Collections.Generic;

/// <summary>
/// A player's social relations as the server keeps them: for each other account, what it is to
/// the player (FriendType).
/// </summary>
public class FriendData
{
    public Dictionary<GeneralID, FriendType> relations = new Dictionary<GeneralID, FriendType>();
}
