/*
 * Tests the sign-in lifecycle. It covers restoring a stored ticket, announcing the user and
 * posting them to the API with a bearer token. It also checks that duplicate claims and failing
 * API calls are tolerated and that an expired ticket counts as signed out. Further tests cover the
 * redirects to the sign-in service with culture or hint, storing a token taken from the login URL,
 * sign-out followed by a new sign-in, and the query-string helper. Each test builds a fresh
 * TestApp, and most sign in through TestApp.SignInAsync, which stores a ticket in fake storage and
 * restores it as at startup.
 */
using System.Buffers.Text;
using System.Text;
using Bunit;
using CustomerDashboard.Client;
using CustomerDashboard.Client.Pages;
using CustomerDashboard.Domain.Models;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components.Authorization;

namespace CustomerDashboard.Tests;

public class SignInTests
{
    [Fact]
    public async Task Start_RestoresStoredTicket_PostsUserWithBearerAndRaisesUserAuthenticated()
    {
        using var app = new TestApp();
        User authenticated = null;
        // Subscribing before SignInAsync matters because the event can fire while sign-in is still
        // running.
        app.Get<IUserService>().UserAuthenticated += user => authenticated = user;

        var idToken = await app.SignInAsync();

        await TestApp.WaitUntil(() => authenticated is not null);
        // The expected values are the defaults of TestApp.Token.
        Assert.Equal(("a@example.com", "Ann", "c1"), (authenticated.Email, authenticated.Name, authenticated.CustomerId));
        var post = app.Http.Requests.Single(x => x.Url == "/api/Users");
        Assert.Contains("\"name\":\"Ann\"", post.Body);
        // The raw ID token itself is sent as the bearer credential.
        Assert.Equal($"Bearer {idToken}", post.Authorization);
    }

    [Fact]
    public async Task Start_WithTwoClaimsOfOneType_StillAnnouncesTheUser()
    {
        using var app = new TestApp();
        User authenticated = null;
        app.Get<IUserService>().UserAuthenticated += user => authenticated = user;
        var token = TestApp.Token(TimeSpan.FromHours(1)).Split('.');
        // The decoded payload starts with "{" and [1..] drops it. That gives
        // {"role":"a","role":"b","email":...}: two claims of one type ahead of the original ones.
        var payload = $"{{\"role\":\"a\",\"role\":\"b\",{Encoding.UTF8.GetString(Base64Url.DecodeFromChars(token[1]))[1..]}";

        // The rebuilt token keeps the original header and ends with an empty signature segment,
        // matching the unsigned header.
        await app.SignInAsync(idToken: $"{token[0]}.{Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload))}.");

        await TestApp.WaitUntil(() => authenticated?.Name == "Ann");
    }

    [Theory]
    [InlineData("/api/Users")]
    [InlineData("/api/users/clientSettings/browser1")]
    public async Task Start_WhenTheApiFails_KeepsRunningAndSignedIn(string failingPath)
    {
        using var app = new TestApp();
        // The stored client id "browser1" is what forms the clientSettings path in the second
        // InlineData case.
        app.Js.Storage["client"] = "browser1";
        // FakeHttp throws this exception for the path instead of answering.
        app.Http.Responses[failingPath] = new HttpRequestException("offline");

        // Off the test's own context, as in the browser, an exception that escapes an async void handler ends the process.
        await Task.Run(() => app.SignInAsync());

        // The failing request must actually have been sent; otherwise the test would pass without
        // exercising the failure.
        await TestApp.WaitUntil(() => app.Http.Requests.Any(x => x.Url == failingPath));
        // Gives a fault thrown after the request time to surface before the check.
        await Task.Delay(200);
        Assert.True(app.Get<IUserService>().IsUserAuthenticated());
    }

    [Fact]
    public async Task Start_WithExpiredTicket_CountsAsSignedOutAndAnnouncesNothing()
    {
        using var app = new TestApp();
        var announced = false;
        app.Get<AuthenticationStateProvider>().AuthenticationStateChanged += _ => announced = true;

        // A negative span gives a token whose exp is one minute in the past.
        await app.SignInAsync(TimeSpan.FromMinutes(-1));

        Assert.False(await app.Get<IUserService>().IsUserAuthenticatedAsync());
        // No AuthenticationStateChanged means the expired ticket never counted as a sign-in.
        Assert.False(announced);
    }

    [Fact]
    public void SignedOutUserOnHome_GoesThroughLoginToSignInServiceWithCulture()
    {
        using var app = new TestApp();
        // The stored locale becomes the ui_locales parameter.
        app.Js.Storage["locale"] = "en";

        app.Render<App>();

        Assert.Equal("http://auth/authorize?redirect_uri=http%3A%2F%2Flocalhost%2Flogin&ui_locales=en", app.Navigation.Uri);
    }

    [Fact]
    public void LoginWithUiLocales_SignsInWithThatLanguage()
    {
        using var app = new TestApp();
        // The culture given in the login URL must be forwarded to the sign-in service.
        app.Navigation.NavigateTo("login?ui_locales=de");

        app.Render<Login>();

        Assert.EndsWith("ui_locales=de", app.Navigation.Uri);
    }

    [Fact]
    public void LoginWithIdToken_StoresTicketAndReloadsHome()
    {
        using var app = new TestApp();
        // "a.b." is a token with an empty signature segment.
        app.Navigation.NavigateTo("login?id_token=a.b.");

        app.Render<Login>();

        // The quotes are present because the token is stored inside the JSON ticket.
        Assert.Contains("\"a.b.\"", app.Js.Storage["auth-ticket"]);
        Assert.Equal("http://localhost/", app.Navigation.Uri);
    }

    [Fact]
    public async Task SignOut_ClearsTicketAndSendsUserToLogin()
    {
        using var app = new TestApp();
        await app.SignInAsync();
        await TestApp.WaitUntil(() => app.Get<IUserService>().IsUserAuthenticated());

        await app.Get<IUserService>().SignOutAsync();

        Assert.False(app.Js.Storage.ContainsKey("auth-ticket"));
        // Polled because the navigation to login may happen after SignOutAsync returns.
        await TestApp.WaitUntil(() => app.Navigation.Uri == "http://localhost/login");
    }

    [Fact]
    public async Task SignInAfterSignOut_AnnouncesTheNewUser()
    {
        using var app = new TestApp();
        var userService = app.Get<IUserService>();
        string announced = null;
        userService.UserAuthenticated += user => announced = user.Name;
        await app.SignInAsync();
        await TestApp.WaitUntil(() => announced == "Ann");
        await userService.SignOutAsync();

        // A second token, for Bob, checks that the sign-out left no trace of Ann.
        await app.SignInAsync(idToken: TestApp.Token(TimeSpan.FromHours(1), "Bob"));

        await TestApp.WaitUntil(() => announced == "Bob");
        Assert.Equal("Bob", (await userService.GetUserAsync()).Name);
    }

    [Fact]
    public async Task Layout_ShowsUserNameAndEditProfileGoesToSignInServiceWithHint()
    {
        using var app = new TestApp();
        await app.SignInAsync();
        var layout = app.RenderLayout();

        Assert.Equal("Ann", layout.Find(".user-name").TextContent);
        layout.FindAll("button").Single(x => x.TextContent == "Edit profile").Click();

        // The token header is Base64Url of JSON that begins with {", which encodes to "ey", so
        // this checks that the stored token is passed as the hint.
        Assert.StartsWith("http://auth/authorize?redirect_uri=http%3A%2F%2Flocalhost%2Flogin&id_token_hint=ey", app.Navigation.Uri);
    }

    /// <summary>
    /// The cases expect names matched regardless of case, only the text after the last '?' read, a
    /// value with a second '=' read as "", a key without '=' read as "", and a missing key read as
    /// null.
    /// </summary>
    [Theory]
    [InlineData("http://x/login?a=1&ID_TOKEN=t", "id_token", "t")]
    [InlineData("http://x/login?a=1?id_token=t", "id_token", "t")]
    [InlineData("http://x/login?id_token=t=", "id_token", "")]
    [InlineData("http://x/login?flag", "flag", "")]
    [InlineData("http://x/login?a=1", "id_token", null)]
    public void QueryStringHelpers_ReadVariableAfterLastQuestionMark(string url, string name, string expected)
    {
        Assert.Equal(expected, QueryStringHelpers.GetUrlVariable(url, name));
    }

    [Fact]
    public void QueryStringHelpers_RepeatedKeyThrows()
    {
        // A repeated key is rejected instead of one value silently winning.
        Assert.Throws<ArgumentException>(() => QueryStringHelpers.GetUrlVariables("http://x/?a=1&a=2"));
    }
}
