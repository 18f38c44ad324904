namespace CustomerDashboard.Domain.Models;

public class User
{
    public string Email { get; set; }
    public string Name { get; set; }
    public string CustomerId { get; set; }
    public string Locale { get; set; }

    /// <summary>
    /// Reads the user from its token's claims; a missing claim leaves its property null.
    /// </summary>
    public static User Parse(IDictionary<string, string> claims)
    {
        string Claim(string type) => claims.TryGetValue(type, out var value) ? value : null;

        return new User
        {
            Email = Claim("email"),
            Name = Claim("name"),
            CustomerId = Claim("customer_id"),
            Locale = Claim("locale")
        };
    }
}
