/*
 * Installation prompt page that sends the user back to the root when the app service says
 * installation is not ready. Each button action first records an analytics event and then hands
 * the request to the app service.
 */
using CustomerDashboard.Client.Services.Interfaces;
using CustomerDashboard.Shared;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace CustomerDashboard.Client.Pages;

public partial class Install
{
    [Inject]
    private IAppInsightsService AppInsightsService { get; set; }

    /// <summary>
    ///     Custom localizer
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedTranslation> Loc { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private IAppService AppService { get; set; }

    protected override async Task OnInitializedAsync()
    {
        if (!await AppService.IsReadyToInstallAsync())
            GoBack();
    }

    private async Task InstallAsync()
    {
        // The event is recorded before installing, so it is logged even if the installation step
        // fails afterwards.
        await AppInsightsService.TrackEventAsync("install-app", new Dictionary<string, object>());
        await AppService.InstallAppAsync();
    }

    private async Task PostponeAsync()
    {
        await AppInsightsService.TrackEventAsync("postpone-installation", new Dictionary<string, object>());
        // After postponing, the user leaves this page, while installing leaves navigation to the
        // app service.
        await AppService.PostponeInstallationAsync();

        GoBack();
    }

    private void GoBack()
    {
        NavigationManager.NavigateTo("/", false);
    }
}
