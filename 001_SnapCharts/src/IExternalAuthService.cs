/// <summary>
/// Reports IsActive and returns a session ticket, a player name, and an email with password through
/// UTask.
/// </summary>
public interface IExternalAuthService {
	bool IsActive { get; }

	UTask<string> GetSessionTicket();
	string GetSessionTicketName();

	UTask<string> GetPlayerName();

	bool IsAutoFillingRegistration();
	UTask<Tup<string, string>> GetEmailAndPassword();
}
