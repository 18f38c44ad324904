using System.Buffers.Text;
using System.Security.Claims;
using System.Text.Json;
using CustomerDashboard.Domain.Auth;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;

namespace CustomerDashboard.Client.Auth;

/// <summary>
/// The signed-in state is the stored ticket: its JWT payload becomes the user's claims while its
/// exp lies ahead. Signing in and editing the profile go to the sign-in service, which returns to
/// login with an id_token.
/// </summary>
public class TalmeviaAuthenticationProvider : AuthenticationStateProvider
{
    private static readonly AuthenticationState Anonymous = new(new ClaimsPrincipal(new ClaimsIdentity()));
    private readonly IStorageService storageService;
    private readonly NavigationManager navigationManager;
    private readonly IConfiguration configuration;

    public TalmeviaAuthenticationProvider(IStorageService storageService,
        NavigationManager navigationManager,
        IConfiguration configuration)
    {
        this.storageService = storageService;
        this.navigationManager = navigationManager;
        this.configuration = configuration;
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var idToken = (await storageService.GetAuthTicketAsync())?.IdToken;
        if (string.IsNullOrWhiteSpace(idToken))
            return Anonymous;

        var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(idToken.Split('.')[1])).RootElement;
        if (!payload.TryGetProperty("exp", out var exp) ||
            DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()) <= DateTimeOffset.UtcNow)
            return Anonymous;

        var claims = payload.EnumerateObject().Select(x => new Claim(x.Name,
            x.Value.ValueKind == JsonValueKind.String ? x.Value.GetString()! : x.Value.GetRawText()));
        return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "jwt")));
    }

    /// <summary>
    /// Only a valid ticket is announced. Announcing a missing one would send the starting app to
    /// login before the login page has read the id_token that it was started with.
    /// </summary>
    public async Task AuthenticateFromLocalStorageAsync()
    {
        var state = await GetAuthenticationStateAsync();
        if (state.User.Identity!.IsAuthenticated)
            NotifyAuthenticationStateChanged(Task.FromResult(state));
    }

    public async Task LoginNotifyAsync(string culture)
    {
        var idToken = QueryStringHelpers.GetUrlVariable(navigationManager.Uri, "id_token");
        if (string.IsNullOrWhiteSpace(idToken))
        {
            GoToSignIn($"ui_locales={culture}");
            return;
        }

        await storageService.SaveAuthTicketAsync(new AuthTicket { IdToken = idToken });
        navigationManager.NavigateTo("/", true);
    }

    public async Task EditProfileAsync()
    {
        var ticket = await storageService.GetAuthTicketAsync();
        GoToSignIn($"id_token_hint={ticket?.IdToken}");
    }

    public async Task SignOutAsync()
    {
        await storageService.ClearAuthTicketAsync();
        NotifyAuthenticationStateChanged(Task.FromResult(Anonymous));
    }

    private void GoToSignIn(string query)
    {
        var redirectUri = Uri.EscapeDataString($"{navigationManager.BaseUri}login");
        navigationManager.NavigateTo($"{configuration["Auth:Authority"]}authorize?redirect_uri={redirectUri}&{query}");
    }
}
