/*
 * bUnit tests of the install and push prompts. Each test builds a fresh TestApp and sets JS
 * function results, storage, HTTP responses and navigation on it. It then acts through a rendered
 * page or IAppService and asserts on recorded HTTP requests, JS calls, stored keys and the final
 * URI. A postponement is read back from the stored "<key>-postpone-date" value.
 */
using Bunit;
using CustomerDashboard.Client.Pages;
using CustomerDashboard.Client.Services.Interfaces;
using CustomerDashboard.Domain.Models;
using CustomerDashboard.Shared.Services.Interfaces;

namespace CustomerDashboard.Tests;

public class InstallAndPushTests
{
    private static TestApp AppReadyToInstall()
    {
        var app = new TestApp();
        // Making isReadyToInstall answer true makes the app count as installable.
        app.Js.Functions["isReadyToInstall"] = _ => true;
        app.Navigation.NavigateTo("install");
        return app;
    }

    private static double PostponedDays(TestApp app, string key) =>
        (DateTime.FromBinary(long.Parse(app.Js.Storage[$"{key}-postpone-date"])) - DateTime.Now).TotalDays;

    [Fact]
    public async Task Install_TracksItsEventThenCallsInstallApp()
    {
        using var app = AppReadyToInstall();
        await app.Get<IAppInsightsService>().InitializeAsync("key-12345", "a@example.com", "c1");

        // Buttons are indexed in page order: index 1 installs, and index 0 postpones, as the next
        // test uses.
        app.Render<Install>().FindAll("button")[1].Click();

        // The InitializeAsync above is required: without a key no event is posted, and Single
        // would throw.
        Assert.Contains("\"name\":\"install-app\"", app.Http.Requests.Single(x => x.Url == "/v2/track").Body);
        // installApp must be the last JS interop call made.
        Assert.Equal("installApp", app.Js.Calls.Last());
    }

    [Fact]
    public void Postpone_GoesHomeAndBacksOffSevenThenFourteenDays()
    {
        using var app = AppReadyToInstall();

        app.Render<Install>().FindAll("button")[0].Click();
        Assert.Equal("http://localhost/", app.Navigation.Uri);
        // A tolerance of 0.01 days, about 14 minutes, absorbs the time between storing and reading
        // the date.
        Assert.Equal(7, PostponedDays(app, "install"), 0.01);

        app.Render<Install>().FindAll("button")[0].Click();
        // The second postpone is stored as 14 days ahead, not 7.
        Assert.Equal(14, PostponedDays(app, "install"), 0.01);
    }

    [Fact]
    public async Task CheckInstallationStatus_GoesToInstallOnlyWhenReadyAndNotPostponed()
    {
        using var app = new TestApp();
        var appService = app.Get<IAppService>();
        // isReadyToInstall has not been set to true, so the check leaves the URI at home.
        await appService.CheckInstallationStatusAsync();
        Assert.Equal("http://localhost/", app.Navigation.Uri);

        app.Js.Functions["isReadyToInstall"] = _ => true;
        await appService.PostponeInstallationAsync();
        await appService.CheckInstallationStatusAsync();
        // Ready but postponed, so the app still stays home.
        Assert.Equal("http://localhost/", app.Navigation.Uri);

        // Removing the stored date lifts the postponement, so the same check now navigates to
        // install.
        app.Js.Storage.Remove("install-postpone-date");
        await appService.CheckInstallationStatusAsync();
        Assert.Equal("http://localhost/install", app.Navigation.Uri);
    }

    [Fact]
    public async Task PushYes_SendsSubscriptionOnceAndGoesHome()
    {
        using var app = new TestApp();
        app.Js.Functions["blazorPushNotifications.requestSubscription"] = _ =>
            new PushSubscription { Url = "https://push/1", P256dh = "k", Auth = "a" };
        app.Navigation.NavigateTo("push");

        // After the click, a direct RequestPushNotificationSubscriptionAsync call is also made,
        // yet only one subscribe request may appear, as Single below asserts.
        app.Render<Push>().FindAll("button")[1].Click();
        await app.Get<IAppService>().RequestPushNotificationSubscriptionAsync();

        var subscribe = app.Http.Requests.Single(x => x.Url == "/api/users/subscribe");
        // The body's clientId must equal the id stored under the key "client".
        Assert.Contains($"\"clientId\":\"{app.Js.Storage["client"]}\"", subscribe.Body);
        // The JS result's fields are forwarded with camel-case names, in this order.
        Assert.Contains("\"url\":\"https://push/1\",\"p256dh\":\"k\",\"auth\":\"a\"", subscribe.Body);
        Assert.Equal("http://localhost/", app.Navigation.Uri);
    }

    [Fact]
    public async Task PushPostpone_KeepsThePromptAwayUntilItsDate()
    {
        using var app = new TestApp();
        var appService = app.Get<IAppService>();
        await appService.CheckPushNotificationsAsync();
        // With no postponement stored, the check navigates to the push prompt.
        Assert.Equal("http://localhost/push", app.Navigation.Uri);

        app.Render<Push>().FindAll("button")[0].Click();
        Assert.Equal("http://localhost/", app.Navigation.Uri);
        Assert.Equal(7, PostponedDays(app, "push"), 0.01);

        // Postponed seven days, so the repeated check leaves the URI at home.
        await appService.CheckPushNotificationsAsync();
        Assert.Equal("http://localhost/", app.Navigation.Uri);
    }

    [Fact]
    public void PushSwitch_TurnsThisDeviceOffAndOn()
    {
        using var app = new TestApp();
        app.Js.Functions["blazorPushNotifications.isSubscribed"] = _ => true;
        var page = app.Render<Push>();
        // Push loads the on/off state only when subscribed; here the switch renders checked.
        Assert.True(page.Find("input").HasAttribute("checked"));

        page.Find("input").Change(false);
        page.Find("input").Change(true);

        var client = app.Js.Storage["client"];
        // Each switch change posts this client's id and the bool's ToString form, False for off
        // and then True for on.
        Assert.Equal([$"/api/users/setSubscriptionState?client={client}&active=False", $"/api/users/setSubscriptionState?client={client}&active=True"],
            app.Http.Requests.Select(x => x.Url));
        // After off then on, the stored flag ends at true.
        Assert.Equal("true", app.Js.Storage["push-notifications-enabled"]);
    }
}
