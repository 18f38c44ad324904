/*
 * Tests the dashboard with live parts. A real SignalR hub on a local Kestrel server pushes a
 * notification that shows as a toast and opens the device's notification when clicked. Other tests
 * check that telemetry is posted after sign-in and not before, and that the layout's offline
 * banner follows connectivity. Each test builds its own TestApp. The only state shared across a
 * test run is the hub's static AccessToken, which the hub writes when a client connects and the
 * first test polls.
 */
using Blazored.Toast;
using Bunit;
using CustomerDashboard.Client.Pages;
using CustomerDashboard.Domain.Models;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerDashboard.Tests;

public class LiveTests
{
    private class NotificationHub : Hub
    {
        /// <summary>
        /// Static because SignalR creates a hub instance per connection or invocation, so an
        /// instance field would not outlive OnConnectedAsync, and the test reads it without any hub
        /// instance.
        /// </summary>
        public static string AccessToken;

        public override Task OnConnectedAsync()
        {
            // A browser sends the token in the query, other clients as a bearer header.
            var request = Context.GetHttpContext()!.Request;
            // Concatenating both keeps whichever one is present. A header gives "Bearer xyz", so
            // the test checks EndsWith rather than equality.
            AccessToken = $"{request.Query["access_token"]}{request.Headers.Authorization}";
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task HubNotification_ShowsToastWhoseClickOpensTheDevicesNotification()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port, and after StartAsync server.Urls holds the bound
        // address, which becomes the client's API base.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        await using var server = builder.Build();
        server.MapHub<NotificationHub>("hubs/notifications");
        await server.StartAsync();
        using var app = new TestApp($"{server.Urls.Single()}/");
        // Rendered before sign-in so the toast container is already listening when the
        // notification arrives.
        var toasts = app.Render<BlazoredToasts>();

        var idToken = await app.SignInAsync();
        // Broadcasting before the client has connected would reach nobody, so this waits until the
        // hub has seen this sign-in's token.
        await TestApp.WaitUntil(() => NotificationHub.AccessToken?.EndsWith(idToken) == true);
        // The sign-in's own prompt for push (no subscription yet) must land before the toast's click.
        await TestApp.WaitUntil(() => app.Navigation.Uri == "http://localhost/push");
        // The client must handle the method name "Notification" for the toast to appear.
        await server.Services.GetRequiredService<IHubContext<NotificationHub>>().Clients.All.SendAsync("Notification",
            new DeviceNotification { Id = "n1", DeviceId = "d1", Message = "Pressure low" });

        // The message text is checked first, so the click below only starts once the toast exists.
        toasts.WaitForAssertion(() => Assert.Contains("Pressure low", toasts.Find(".blazored-toast-message").TextContent));
        // The toast's progress bar re-renders it, so a click may meet a stale handler: click until it lands.
        toasts.WaitForAssertion(() =>
        {
            toasts.Find(".blazored-toast").Click();
            // The expected address is built from DeviceId d1 and notification Id n1.
            Assert.Equal("http://localhost/device/d1/notifications/n1", app.Navigation.Uri);
        });
    }

    [Fact]
    public async Task AfterSignIn_InstallPageEventsReachTelemetryWithKeyAndUser()
    {
        using var app = new TestApp();
        // The API serves the instrumentation key, which must come back as iKey in the envelope
        // asserted below.
        app.Http.Responses["/api/settings/ik"] = "key-12345";
        // Makes the Install page report that the app can be installed.
        app.Js.Functions["isReadyToInstall"] = _ => true;
        await app.SignInAsync();
        var install = app.Render<Install>();

        // Clicking inside WaitUntil retries until telemetry is ready after sign-in, because an
        // earlier click sends nothing (see TrackEvent_BeforeInitialize_SendsNothing).
        await TestApp.WaitUntil(() =>
        {
            install.FindAll("button")[0].Click();
            return app.Http.Requests.Any(x => x.Url == "/v2/track");
        });

        // The track request's body holds the serialized telemetry envelope.
        var envelope = app.Http.Requests.First(x => x.Url == "/v2/track").Body;
        Assert.Contains("\"name\":\"Microsoft.ApplicationInsights.Event\",\"iKey\":\"key-12345\"", envelope);
        // The email and customer id come from the default token built by TestApp.Token.
        Assert.Contains("\"ai.user.authUserId\":\"a@example.com\",\"ai.user.accountId\":\"c1\"", envelope);
        Assert.Contains("\"baseType\":\"EventData\",\"baseData\":{\"ver\":2,\"name\":\"postpone-installation\"", envelope);
    }

    [Fact]
    public async Task TrackEvent_BeforeInitialize_SendsNothing()
    {
        using var app = new TestApp();

        // No sign-in and no key have been set up here, so the event must be dropped rather than
        // posted.
        await app.Get<IAppInsightsService>().TrackEventAsync("install-app", new Dictionary<string, object>());

        Assert.Empty(app.Http.Requests);
    }

    [Fact]
    public void Layout_ShowsOfflineBannerWhileOffline()
    {
        using var app = new TestApp();
        // Reporting online at start keeps the banner hidden on first render.
        app.Js.Functions["window.getConnectionStatus"] = _ => true;
        var layout = app.RenderLayout();
        var connectivity = app.Get<IConnectivityService>();
        Assert.Empty(layout.FindAll(".offline"));

        connectivity.SetOnlineStatus(false);
        // WaitForAssertion allows the layout to re-render after the status change instead of
        // asserting at once.
        layout.WaitForAssertion(() => Assert.Equal("You are offline.", layout.Find(".offline").TextContent));

        connectivity.SetOnlineStatus(true);
        layout.WaitForAssertion(() => Assert.Empty(layout.FindAll(".offline")));
    }
}
