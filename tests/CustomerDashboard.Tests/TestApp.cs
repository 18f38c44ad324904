/*
 * Runs the app's real service registrations in a bUnit context. The browser is replaced by FakeJs,
 * whose Storage dictionary stands in for local storage and whose Functions answer other script
 * calls, and all HTTP by FakeHttp, which records requests and answers with canned JSON. Tests
 * arrange state through Js.Storage, Js.Functions and Http.Responses, then read Http.Requests and
 * Navigation. SignInAsync, Token and WaitUntil are the shared steps for signing in and for polling
 * asynchronous effects.
 */
using System.Buffers.Text;
using System.Net;
using System.Text;
using System.Text.Json;
using Blazored.LocalStorage;
using Bunit;
using CustomerDashboard.Client;
using CustomerDashboard.Client.Auth;
using CustomerDashboard.Client.Services;
using CustomerDashboard.Client.Services.Interfaces;
using CustomerDashboard.Shared.Services;
using CustomerDashboard.Shared.Services.Interfaces;
using CustomerDashboard.Shared.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.JSInterop;

namespace CustomerDashboard.Tests;

/// <summary>
/// The app's services registered as Program.cs registers them, over a browser whose local
/// storage and script functions live in <see cref="Js"/> and an API answered by <see cref="Http"/>.
/// </summary>
public class TestApp : BunitContext
{
    /// <summary>
    /// Both fakes are created per TestApp, so tests never share storage or recorded requests.
    /// </summary>
    public FakeJs Js { get; } = new();
    public FakeHttp Http { get; } = new();

    public TestApp(string apiBaseUri = "http://localhost:9/")
    {
        // The API base defaults to an unused local port. The live test passes its own server here
        // so the app can reach its hub.
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string>
            {
                ["Api:BaseUri"] = apiBaseUri, ["Auth:Authority"] = "http://auth/",
                ["AppInsights:Endpoint"] = "http://telemetry/"
            }).Build());
        Services.AddSharedImplementations();
        Services.AddClientImplementations();
        // The typed API client gets a base address, but only the path and query of each request
        // are recorded and matched.
        Services.AddHttpClient<IApiClient, ApiClient>(client => client.BaseAddress = new Uri("http://api/"));
        // Every client made through the HTTP client factory uses the same FakeHttp as its primary
        // handler, so all requests are recorded in one list.
        Services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => Http));
        // A singleton, so the instance cast in SignInAsync is the one the components observe.
        Services.AddSingleton<AuthenticationStateProvider, TalmeviaAuthenticationProvider>();
        // bunit's placeholders give way to the authorization that Program.cs adds.
        Services.RemoveAll<IAuthorizationService>();
        Services.RemoveAll<IAuthorizationPolicyProvider>();
        Services.AddAuthorizationCore();
        Services.AddBlazoredLocalStorageAsSingleton();
        Services.AddLocalization(options => options.ResourcesPath = "Resources");
        // Registered last, and the last registration of a service is the one resolved, so FakeJs
        // replaces bUnit's own JSInterop.
        Services.AddSingleton<IJSRuntime>(Js);
    }

    /// <summary>MainLayout with an empty body, under the authentication state as App.razor gives it.</summary>
    public IRenderedComponent<CascadingAuthenticationState> RenderLayout() =>
        Render<CascadingAuthenticationState>(parameters =>
            parameters.AddChildContent<MainLayout>(layout => layout.Add(x => x.Body, (RenderFragment)null)));

    public NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();
    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>Stores a ticket, by default Ann's of customer c1, and restores it as Program.cs does at start.</summary>
    public async Task<string> SignInAsync(TimeSpan? validFor = null, string idToken = null)
    {
        // The default is a token valid for one hour.
        idToken ??= Token(validFor ?? TimeSpan.FromHours(1));
        // The ticket is stored as JSON in the form {"IdToken": ...}.
        Js.Storage["auth-ticket"] = JsonSerializer.Serialize(new { IdToken = idToken });
        // TryAdd keeps a locale the test has already set.
        Js.Storage.TryAdd("locale", "en");
        // Resolving these creates them before the ticket is restored, so anything they do when
        // created comes before authentication.
        Get<IAppService>();
        Get<INotificationService>();
        // The cast depends on the provider registered in the constructor.
        await ((TalmeviaAuthenticationProvider)Get<AuthenticationStateProvider>()).AuthenticateFromLocalStorageAsync();
        return idToken;
    }

    /// <summary>
    /// The token is three segments: a header naming no algorithm, the claims, and an empty
    /// signature. exp is in Unix seconds, so a negative validFor makes it already expired.
    /// </summary>
    public static string Token(TimeSpan validFor, string name = "Ann") =>
        $"{Base64Url.EncodeToString("{\"alg\":\"none\"}"u8)}.{Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            email = "a@example.com", name, customer_id = "c1", locale = "en",
            exp = DateTimeOffset.UtcNow.Add(validFor).ToUnixTimeSeconds()
        }))}.";

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms up to 100 times, about five seconds in all.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        // The final check turns a timeout into a failed assertion instead of silently continuing.
        Assert.True(condition());
    }
}

/// <summary>The browser side: local storage, and each other function answered by <see cref="Functions"/>.</summary>
public class FakeJs : IJSInProcessRuntime
{
    public Dictionary<string, string> Storage { get; } = new();
    public Dictionary<string, Func<object[], object>> Functions { get; } = new();
    public List<string> Calls { get; } = new();

    public TValue Invoke<TValue>(string identifier, params object[] args)
    {
        Calls.Add(identifier);
        // setItem yields the stored string and removeItem a bool. An identifier with no matching
        // function yields null.
        object result = identifier switch
        {
            "localStorage.getItem" => Storage.GetValueOrDefault((string)args[0]),
            "localStorage.setItem" => Storage[(string)args[0]] = (string)args[1],
            "localStorage.removeItem" => Storage.Remove((string)args[0]),
            "localStorage.hasOwnProperty" => Storage.ContainsKey((string)args[0]),
            _ => Functions.TryGetValue(identifier, out var function) ? function(args) : null
        };
        // A result of another type becomes default. For example, a function returning true where a
        // string is asked for yields null.
        return result is TValue value ? value : default;
    }

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object[] args) =>
        ValueTask.FromResult(Invoke<TValue>(identifier, args));

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object[] args) =>
        InvokeAsync<TValue>(identifier, args);
}

/// <summary>The API: records each request and answers with the JSON of <see cref="Responses"/>, else null; an exception there is thrown.</summary>
public class FakeHttp : HttpMessageHandler
{
    public record Request(string Method, string Url, string Body, string Authorization);

    public List<Request> Requests { get; } = new();
    public Dictionary<string, object> Responses { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before recording; it is null when the request has no content.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // The recorded URL keeps its query, but responses are looked up by path alone, so a
        // Responses key must not include the query.
        Requests.Add(new Request(request.Method.Method, request.RequestUri!.PathAndQuery, body,
            request.Headers.Authorization?.ToString()));
        var response = Responses.GetValueOrDefault(request.RequestUri.AbsolutePath);
        // The exception surfaces to the caller as the HTTP call's failure.
        if (response is Exception exception)
            throw exception;
        // Every request gets 200 with JSON. A missing key serializes to null, and the string
        // "key-12345" is sent as a quoted JSON string.
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(response),
                Encoding.UTF8, "application/json")
        };
    }
}
