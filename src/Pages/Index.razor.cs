/*
 * Landing page that injects the shared client services and, after its first render, asks the app
 * service to check installation status.
 */
using CustomerDashboard.Client.Services.Interfaces;
using CustomerDashboard.Shared;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace CustomerDashboard.Client.Pages;

/// <summary>
///     Index view
/// </summary>
public partial class Index
{
    [Inject]
    private IUserService UserService { get; set; }

    [Inject]
    private ILogger<Index> Logger { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private IAppInsightsService AppInsightsService { get; set; }

    [Inject]
    private IToastService ToastService { get; set; }

    [Inject]
    private IAppService AppService { get; set; }

    /// <summary>
    ///     Custom localizer
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedTranslation> Loc { get; set; }

    [Inject]
    private IDeviceService DeviceService { get; set; }

    /// <summary>
    /// The check runs only once, after the first render, because later renders would repeat it with
    /// no new result.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        // Whatever the status check decides, such as sending the user elsewhere, happens inside
        // the app service and not in this page.
        await AppService.CheckInstallationStatusAsync();
    }
}
