using System.Text;
using VeldeNia.Common;
using Steamworks;

/// <summary>
/// Steam sign-in: the session ticket comes from the local Steam user; without a Steam user logged
/// on, the game's own password login is used.
/// </summary>
public class ExternalAuthServiceSteam : IExternalAuthService
{
    public bool IsActive
    {
        get
        {
            return SteamUser.BLoggedOn();
        }
    }

    public UTask<string> GetSessionTicket()
    {
        var task = new UTask<string>();
        // The ticket is got synchronously, so the returned task is already complete, possibly with
        // a null result.
        task.CompleteResult(GetSteamTicket());
        return task;
    }

    private string GetSteamTicket()
    {
        // The ticket is written into a 1024-byte buffer; only the first ticketSize bytes are used.
        byte[] ticketBytes = new byte[1024];
        uint ticketSize;
        HAuthTicket authTicket = SteamUser.GetAuthSessionTicket( ticketBytes, ticketBytes.Length, out ticketSize );
        if ( authTicket == HAuthTicket.Invalid )
        {
            Jot.Warn( "Invalid GetAuthSessionTicket result" );
            return null;
        }

        string appId = string.Format( "{0}", SteamUtils.GetAppID() );
        string steamId = BytesToHex( ticketBytes, (int)ticketSize );
        // Result is uppercase hex of the ticket, an underscore, then the decimal app id, e.g.
        // "0A1B_480".
        return string.Format( "{0}_{1}", steamId, appId );
    }

    private static string BytesToHex(byte[] bytes, int count, bool addSpaces = false)
    {
        var sb = new StringBuilder();
        for ( int i = 0; i < count; ++i )
        {
            // X2 gives two uppercase hex digits per byte, so count bytes give 2*count characters.
            sb.Append( bytes[i].ToString( "X2" ) );
            if ( addSpaces && i < count - 1 )
            {
                sb.Append( " " );
            }
        }
        return sb.ToString();
    }

    public string GetSessionTicketName()
    {
        return "ticket_steam";
    }

    public UTask<Tup<string, string>> GetEmailAndPassword()
    {
        // Use a dummy unique email address/password for Steam users.
        string email = string.Format( "generated-steam+{0}@accounts.example", Utils.GetRandomString(24) );
        // A fresh random email and password are generated on every call, so repeated calls never
        // return the same pair.
        string password = Utils.GetRandomString(24);
        return UTask<Tup<string, string>>.CreateCompletedT( new Tup<string, string>( email, password ) );
    }

    public UTask<string> GetPlayerName()
    {
        return UTask<string>.CreateCompletedT( SteamFriends.GetPersonaName() );
    }

    /// <summary>
    /// A Steam user without an account is signed up at once, under the persona name, with the
    /// generated mail and password.
    /// </summary>
    public bool IsAutoFillingRegistration()
    {
        return true;
    }
}
