/*
 * Code-behind of the push page. On load it asks IAppService whether this client is subscribed.
 * Subscribing or postponing awaits the service and then goes home. The switch stores its new state
 * in the field first, then sends it.
 */
using CustomerDashboard.Client.Services.Interfaces;
using CustomerDashboard.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace CustomerDashboard.Client.Pages;

public partial class Push
{
    /// <summary>
    ///     Custom localizer
    /// </summary>
    [Inject]
    private IStringLocalizer<SharedTranslation> Loc { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    [Inject]
    private IAppService AppService { get; set; }

    private bool isSubscribed;
    private bool isActive;

    protected override async Task OnInitializedAsync()
    {
        isSubscribed = await AppService.IsSubscribedToPushNotificationsAsync();
        // Without a subscription, isActive stays false and no state request is made.
        if (isSubscribed)
            isActive = await AppService.GetSubscriptionStateAsync();
    }

    private async Task SubscribeAsync()
    {
        await AppService.RequestPushNotificationSubscriptionAsync();
        GoBack();
    }

    private async Task PostponeAsync()
    {
        await AppService.PostponePushNotificationsPromptAsync();
        GoBack();
    }

    private async Task SetActiveAsync(bool active)
    {
        isActive = active;
        await AppService.SetSubscriptionStateAsync(active);
    }

    private void GoBack()
    {
        // false means client-side navigation, without reloading the app.
        NavigationManager.NavigateTo("/", false);
    }
}
