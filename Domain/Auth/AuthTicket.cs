/*
 * Holds the stored id token that API and hub calls present.
 */
namespace CustomerDashboard.Domain.Auth;

public class AuthTicket
{
    public string IdToken { get; set; }
}
