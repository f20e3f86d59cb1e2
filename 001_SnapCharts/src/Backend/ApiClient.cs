/*
 * Declares the contract a backend client implements: password and external-ticket login, signup
 * and queue checks, account recovery, region lookup, character and inventory storage, upload-slot
 * allocation, server process reporting and start-up, and email changes. Every network-facing call
 * returns UTask or UTask<T>, while the three id generators return strings directly. Login,
 * LoginExternalAuth, Signup and QueueCheck all yield AccountOrQueueToken. QueueCheck takes a
 * QueueToken and returns that same result type, so it can be called again while the result is
 * still a token. IStorableCharacter lets an object copy its state into and out of a Character
 * record and report through IsDirty whether it has changed. AlleraConst holds the REGION_UNKNOWN
 * region constant.
 */
using Backend;
using Allera;

namespace Backend {

	public interface IApiClient {
		UTask<AccountOrQueueToken>
			Login(string username, string password);
		UTask<AccountOrQueueToken>
			LoginExternalAuth(string externalAuthName, string externalAuthTicket);
		UTask<AccountOrQueueToken>
			Signup(string username, string password, string email, string externalAuthName, string externalAuthTicket);
		UTask<AccountOrQueueToken>
			QueueCheck(QueueToken token);

		UTask
			SendAccountRecoveryEmail(string email);
		UTask
			SendAccountRecoveryUsername(string username);

		UTask<string>
			GetMyRegion();
		UTask<string>
			GetRegionByIp(string ip);

		UTask<Account>
			GetSelf();
		UTask<Account>
			GetSessionAccount(string sessionTicket);

		UTask<System.Collections.Generic.List<Character>>
			GetCharacters(GeneralID accountId, string sessionTicket);
		UTask
			SaveCharacter(GeneralID accountId, string sessionTicket, Character character);
		UTask
			DeleteCharacter(GeneralID accountId, string sessionTicket, string characterId);
		UTask<System.Collections.Generic.List<Allera.Item>>
			GetUserInventory(GeneralID accountId, string sessionTicket);
		UTask
			GiveUserItem(GeneralID accountId, string sessionTicket, Allera.Item item, string reason);

		UTask<UploadSlot>
			AllocateUserUploadSlot(string path, string tag, string comment, string mime);
		UTask<UploadSlot>
			AllocateUserUploadSlot(GeneralID userId, string sessionTicket, string path, string tag, string comment, string mime);

		UTask
			UpdateProc(ServerHost host, System.Collections.Generic.List<GeneralID> userIds);
		UTask<Account>
			GetUserServer(GeneralID userId);

		UTask
			IsReachable();
		UTask<ServerHost>
			StartServer(ServerStartInfo info);

		UTask
			ResendEmailVerificationKey();
		UTask
			ChangeEmail(string email);

		string GenerateItemId();
		string GenerateCharacterId();

		string GenerateProcId();
	}

	public interface IStorableCharacter {
		string CharacterId { get; set; }
		GeneralID AccountId { get; }

		void SaveInto(Character storage);
		void LoadFrom(Character storage);

		bool IsDirty { get; }
	}

	public static class AlleraConst {
		public const string REGION_UNKNOWN
			= "UN.UN";
	}
}
