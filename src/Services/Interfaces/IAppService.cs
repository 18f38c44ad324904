/*
 * Install and push-notification prompt flow: checks that may navigate to a prompt, each prompt's
 * accept and postpone actions, and this client's subscription on/off state.
 */
namespace CustomerDashboard.Client.Services.Interfaces;

public interface IAppService
{
    Task RequestPushNotificationSubscriptionAsync();
    Task CheckPushNotificationsAsync();
    Task PostponePushNotificationsPromptAsync();
    Task<bool> IsSubscribedToPushNotificationsAsync();
    Task CheckInstallationStatusAsync();
    Task<bool> IsReadyToInstallAsync();
    Task PostponeInstallationAsync();
    Task InstallAppAsync();
    Task SetSubscriptionStateAsync(bool active);
    Task<bool> GetSubscriptionStateAsync();
}
