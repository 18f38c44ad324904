/*
 * bUnit tests of culture switching, German localization, and the device list and details
 * components. Each test uses a fresh TestApp, whose canned HTTP responses the components render.
 */
using System.Globalization;
using Bunit;
using CustomerDashboard.Domain.Models;
using CustomerDashboard.Shared;
using CustomerDashboard.Shared.Services.Interfaces;
using CustomerDashboard.Shared.Shared;
using Microsoft.Extensions.Localization;

namespace CustomerDashboard.Tests;

public class LanguageAndDeviceTests
{
    [Fact]
    public async Task SetCulture_StoresItAndPostsUserWithThatLocale()
    {
        using var app = new TestApp();
        await app.SignInAsync();
        // Sign-in completes asynchronously, so the test polls until the user service reports it
        // before changing culture.
        await TestApp.WaitUntil(() => app.Get<IUserService>().IsUserAuthenticated());

        await app.Get<IUserService>().SetCultureAsync("de");

        Assert.Equal("de", app.Js.Storage["locale"]);
        // Last, not Single: the assertion targets the latest post to /api/Users.
        Assert.Contains("\"locale\":\"de\"", app.Http.Requests.Last(x => x.Url == "/api/Users").Body);
    }

    [Fact]
    public void Localizer_ServesGermanForUiCultureDe()
    {
        using var app = new TestApp();
        var culture = CultureInfo.CurrentUICulture;
        // The old culture is restored in finally, so code that runs later on this thread keeps its
        // culture even if the assert fails.
        CultureInfo.CurrentUICulture = new CultureInfo("de");
        try
        {
            // The lookup key is the English text itself.
            Assert.Equal("Entscheidung verschieben", app.Get<IStringLocalizer<SharedTranslation>>()["Postpone decision"]);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public void DeviceList_ShowsTheApiDevicesAsLinks_OrTheEmptyLine()
    {
        using var app = new TestApp();
        app.Http.Responses["/api/devices"] = new[] { new Device { Id = "d1", Name = "Boiler" }, new Device { Id = "d2", Name = "Heat pump" } };
        var list = app.Render<DeviceList>();
        // Each device links to device/{Id} with its Name as the text, and no p element is shown
        // while devices exist.
        Assert.Equal(["device/d1", "device/d2"], list.FindAll("a").Select(x => x.GetAttribute("href")));
        Assert.Equal("Boiler", list.Find("a").TextContent);
        Assert.Empty(list.FindAll("p"));

        // Replacing the canned response and rendering anew gives the empty-list line.
        app.Http.Responses["/api/devices"] = Array.Empty<Device>();
        Assert.Equal("There are no devices.", app.Render<DeviceList>().Find("p").TextContent);
    }

    [Fact]
    public void DeviceDetails_ShowsNotificationsWithTheGivenOneMarked_OrTheDetails()
    {
        using var app = new TestApp();
        app.Http.Responses["/api/devices/d1"] = new Device
        {
            Id = "d1", Name = "Boiler",
            Notifications = [new() { Id = "n1", Message = "Pressure low" }, new() { Id = "n2", Message = "Pressure ok" }]
        };

        // With Navigation "notifications" and Notification "n2", both notifications are listed and
        // n2's li carries the class active.
        var details = app.Render<DeviceDetails>(p => p.Add(x => x.Id, "d1").Add(x => x.Navigation, "notifications").Add(x => x.Notification, "n2"));
        Assert.Equal(2, details.FindAll("li").Count);
        // StartsWith allows text after the message.
        Assert.StartsWith("Pressure ok", details.Find("li.active").TextContent);

        // Without Navigation the details view shows the name in h4 and no list items, and its
        // paragraph mentions the id.
        details = app.Render<DeviceDetails>(p => p.Add(x => x.Id, "d1"));
        Assert.Equal("Boiler", details.Find("h4").TextContent);
        Assert.Empty(details.FindAll("li"));
        Assert.Contains("d1", details.Find("p").TextContent);
    }
}
