using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;

namespace CustomerDashboard.Shared.Services;

/// <summary>
/// Shows each notification from the hub as a toast; a click opens it on its device.
/// </summary>
public class NotificationService : INotificationService
{
    public NotificationService(IHubClient hubClient, IToastService toastService, NavigationManager navigationManager)
    {
        hubClient.NotificationReceived += notification => toastService.ShowInfo(notification.Message,
            settings => settings.OnClick = () =>
                navigationManager.NavigateTo($"device/{notification.DeviceId}/notifications/{notification.Id}"));
    }
}
