namespace Allera {
    /// <summary>
    /// A character as the account service stores it; its fields (id, type, name, items,
    /// characterdata, statistics) are the exchange record the service shares with the game.
    /// </summary>
    public class Character : AlleraPlafabExchange.Character {
    }
}
