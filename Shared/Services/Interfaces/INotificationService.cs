/*
 * Declares no members; resolving it is what wires toasts to notifications.
 */
namespace CustomerDashboard.Shared.Services.Interfaces;

public interface INotificationService
{
}
