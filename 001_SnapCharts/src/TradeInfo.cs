/// <summary>
/// The player whose trade request came in last (GameClient.LastTradeInfo); /trade and
/// /trade_reject answer it by its ShortId.
/// </summary>
public class TradeInfo : SecureTrade.Party
{
}
