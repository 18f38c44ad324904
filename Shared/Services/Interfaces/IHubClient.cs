/*
 * A settable delegate property, so each subscriber adds its handler with +=.
 */
using CustomerDashboard.Domain.Models;

namespace CustomerDashboard.Shared.Services.Interfaces;

public interface IHubClient
{
    Action<DeviceNotification> NotificationReceived { get; set; }
}
