/*
 * Async payment backend contract: it looks up country and currency codes for a player, runs server
 * and client request steps for a Transaction, and provides Finish and Cancel.
 */
using LitJson;

public interface IPaymentPlugin {
	UTask<string> RequestCountryCode(GeneralID player_id);
	UTask<string> RequestCurrencyCode(GeneralID player_id);

	UTask RequestOnServer(Transaction transaction);
	UTask<JsonData> RequestOnClient(string transaction_id, GeneralID accountId, string current_package_id, JsonData serverPayloadForClient);
	UTask Finish(Transaction transaction);
	UTask Cancel(Transaction transaction);
}
