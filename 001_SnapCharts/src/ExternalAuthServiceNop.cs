/*
 * An IExternalAuthService that always reports itself inactive; apart from IsActive and the public
 * GetPlayerName, every member throws NotImplementedException.
 */
using VeldeNia.Common;

public class ExternalAuthServiceNop : IExternalAuthService
{
    public bool IsActive
    {
        get
        {
            return false;
        }
    }

    public UTask<Tup<string, string>> GetEmailAndPassword()
    {
        throw new System.NotImplementedException();
    }

    public string GetPlayerName()
    {
        return null;
    }

    public UTask<string> GetSessionTicket()
    {
        throw new System.NotImplementedException();
    }

    public string GetSessionTicketName()
    {
        throw new System.NotImplementedException();
    }

    public bool IsAutoFillingRegistration()
    {
        throw new System.NotImplementedException();
    }

    /// <summary>
    /// Calls made through the interface reach this explicit GetPlayerName, which throws; the
    /// null-returning one above is reached only through the class type.
    /// </summary>
    UTask<string> IExternalAuthService.GetPlayerName()
    {
        throw new System.NotImplementedException();
    }
}
