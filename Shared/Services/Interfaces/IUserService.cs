/*
 * Sign-in state and profile of the current user. UserAuthenticated and OnSignOut are settable
 * delegates that services such as HubClient add handlers to. The other members query the state or
 * drive sign-in, sign-out, profile and culture.
 */
using CustomerDashboard.Domain.Models;

namespace CustomerDashboard.Shared.Services.Interfaces;

public interface IUserService
{
    Action<User> UserAuthenticated { get; set; }
    Action<bool> UserAuthenticationStateChanged { get; set; }
    Action<User> OnSignOut { get; set; }
    Task<bool> IsUserAuthenticatedAsync();
    bool IsUserAuthenticated();
    Task<User> GetUserAsync();
    Task SaveUserAsync(User user);
    Task SignInAsync();
    Task SignInSsoAsync(string uiLocales);
    Task SignOutAsync();
    Task SetCultureAsync(string culture);
    Task<string> GetCultureAsync();
    Task EditProfileAsync();
}
