/*
 * Turns authentication state changes into a cached User and two events. When the provider reports
 * a signed-in principal, the handler builds the user from claims, settles the culture, posts the
 * user to the server, then raises UserAuthenticated followed by
 * UserAuthenticationStateChanged(true). When it reports no identity, it clears the cached user and
 * the API credentials and raises UserAuthenticationStateChanged(false). Sign-in, sign-out and
 * profile editing are passed on only when the provider is the concrete type tested in those
 * methods; otherwise they do nothing.
 */
using System.Globalization;
using System.Security.Claims;
using CustomerDashboard.Client.Auth;
using CustomerDashboard.Domain.Models;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CustomerDashboard.Client.Services;

public class UserService : IUserService
{
    private readonly ILogger<UserService> logger;
    private readonly AuthenticationStateProvider authenticationStateProvider;
    private readonly IApiClient apiClient;
    private readonly NavigationManager navigationManager;
    private readonly IConfiguration configuration;
    private readonly IStorageService localStorageService;
    private User currentUser;
    /// <summary>
    /// Set only by the state-change handler, so it reads false until the first change is handled,
    /// even if the provider already holds a signed-in user.
    /// </summary>
    private bool isUserAuthenticated;

    public UserService(ILogger<UserService> logger,
        AuthenticationStateProvider authenticationStateProvider,
        IApiClient apiClient,
        NavigationManager navigationManager,
        IConfiguration configuration,
        IStorageService localStorageService)
    {
        this.logger = logger;
        this.authenticationStateProvider = authenticationStateProvider;
        this.apiClient = apiClient;
        this.navigationManager = navigationManager;
        this.configuration = configuration;
        this.localStorageService = localStorageService;
        this.authenticationStateProvider.AuthenticationStateChanged += AuthenticationStateProviderOnAuthenticationStateChanged;
    }

    /// <summary>
    /// async void is required by the event signature; the work is delegated to a Task method, and
    /// its exceptions are logged here, since no caller observes them.
    /// </summary>
    private async void AuthenticationStateProviderOnAuthenticationStateChanged(Task<AuthenticationState> task)
    {
        try
        {
            await AuthenticationStateProvider_AuthenticationStateChanged(task);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Handling the authentication state change failed.");
        }
    }

    private async Task AuthenticationStateProvider_AuthenticationStateChanged(Task<AuthenticationState> task)
    {
        var state = await task;
        if (state.User.Identity != null && state.User.Identity.IsAuthenticated)
        {
            isUserAuthenticated = true;
            // If a user is already cached from an earlier call, GetUserAsync returns that user
            // without reading the claims again.
            currentUser = await GetUserAsync();
            // The culture is settled before saving so the posted user carries the chosen locale.
            // When no culture was stored, SetCultureAsync already posts the user, so in that path
            // the user is posted twice.
            await SetDefaultCultureInfoAsync(currentUser);
            await SaveUserAsync(currentUser);
            // UserAuthenticated is raised before the state-change event. Async handlers run only
            // until their first await, and the rest of their work continues after this method has
            // moved on.
            await InvokeUserAuthenticatedAsync(currentUser);
            UserAuthenticationStateChanged?.Invoke(isUserAuthenticated);
            logger.LogDebug("User is authenticated.{user}", currentUser);
        }
        else
        {
            isUserAuthenticated = false;
            currentUser = null;
            apiClient.ClearCredentials();
            UserAuthenticationStateChanged?.Invoke(isUserAuthenticated);
            logger.LogInformation("User is signed out.");
        }
    }

    private async Task InvokeUserAuthenticatedAsync(User user)
    {
        logger.LogDebug("InvokeUserAuthenticatedAsync {user}", user);
        UserAuthenticated?.Invoke(user);
        await Task.CompletedTask;
    }

    public Action<User> UserAuthenticated { get; set; }
    public Action<bool> UserAuthenticationStateChanged { get; set; }

    public Action<User> OnSignOut { get; set; }

    /// <summary>
    /// Asks the provider on every call, unlike IsUserAuthenticated, which returns the flag cached
    /// by the handler.
    /// </summary>
    public async Task<bool> IsUserAuthenticatedAsync()
    {
        var state = await authenticationStateProvider.GetAuthenticationStateAsync();
        return state.User.Identity is {IsAuthenticated: true};
    }

    public bool IsUserAuthenticated()
    {
        return isUserAuthenticated;
    }

    /// <summary>
    /// The cached user is returned without rechecking state, so it stays set until the user signs out.
    /// </summary>
    public async Task<User> GetUserAsync()
    {
        if (currentUser is not null)
        {
            return currentUser;
        }

        var state = await authenticationStateProvider.GetAuthenticationStateAsync();
        if (state.User.Identity is {IsAuthenticated: true})
        {
            currentUser = ParseUser(state.User);
        }
        else
        {
            // Nothing is cached for an anonymous principal, so a later call asks the provider
            // again.
            currentUser = null;
        }

        return currentUser;
    }

    public async Task SaveUserAsync(User user)
    {
        await apiClient.PostAsync("api/Users", user);
    }

    public async Task SignInAsync()
    {
        if (authenticationStateProvider is TalmeviaAuthenticationProvider provider)
        {
            // A stored culture is used first. Otherwise the browser's current UI culture name,
            // such as "en-US", is sent to the provider.
            var culture = await localStorageService.GetCultureAsync();
            if (string.IsNullOrWhiteSpace(culture))
            {
                culture = CultureInfo.CurrentUICulture.Name;
            }

            await provider.LoginNotifyAsync(culture);
        }
    }

    public async Task SignInSsoAsync(string uiLocales)
    {
        if (authenticationStateProvider is TalmeviaAuthenticationProvider provider)
        {
            await provider.LoginNotifyAsync(uiLocales);
        }
    }

    public async Task SignOutAsync()
    {
        // Credentials are cleared and OnSignOut fires while currentUser still holds the signed-in
        // user. Only the signed-out branch of the state handler sets it to null.
        apiClient.ClearCredentials();
        OnSignOut?.Invoke(currentUser);
        if (authenticationStateProvider is TalmeviaAuthenticationProvider provider)
        {
            await provider.SignOutAsync();
        }
    }

    public async Task SetCultureAsync(string culture)
    {
        await localStorageService.SaveCultureAsync(culture);
        // Requires a cached user; if there is none, this line throws a NullReferenceException.
        currentUser.Locale = culture;
        logger.LogDebug("New culture {c}, user:{user}", culture, currentUser);
        await SaveUserAsync(currentUser);
    }

    private User ParseUser(ClaimsPrincipal principal)
    {
        logger.LogTrace("Parse user: {json}",
            string.Join(',', principal.Claims.Select(x => $"{x.Type}={x.Value}")));
        // The first claim of each type is kept, as a dictionary holds one value a type.
        return User.Parse(principal.Claims.DistinctBy(claim => claim.Type).ToDictionary(claim => claim.Type, claim => claim.Value));
    }

    public async Task<string> GetCultureAsync()
    {
        return await localStorageService.GetCultureAsync();
    }

    private async Task SetDefaultCultureInfoAsync(User user)
    {
        var currentCulture = await localStorageService.GetCultureAsync();
        if (string.IsNullOrWhiteSpace(currentCulture))
        {
            logger.LogTrace("Setting default culture info, from the token, to {ci}", user.Locale);
            await SetCultureAsync(user.Locale);
            // Example: no culture is stored, the token locale is "de-DE" and the current culture
            // is "en-US". The locale is stored and posted, the two names differ, and the page
            // reloads with forceLoad, so the app starts again under the new culture.
            if (!string.Equals(CultureInfo.CurrentCulture.Name.ToUpperInvariant(), user.Locale.ToUpperInvariant(), StringComparison.InvariantCultureIgnoreCase))
            {
                navigationManager.NavigateTo("", true);
            }
        }
        else
        {
            // The stored choice is the user's locale, so saving the user does not undo it.
            user.Locale = currentCulture;
        }
    }

    public async Task EditProfileAsync()
    {
        if (authenticationStateProvider is TalmeviaAuthenticationProvider provider)
        {
            await provider.EditProfileAsync();
        }
    }
}
