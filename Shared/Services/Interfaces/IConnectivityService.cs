/*
 * Tracks whether the app is online and exposes a callback for status changes.
 */
namespace CustomerDashboard.Shared.Services.Interfaces;

public interface IConnectivityService
{
    bool IsOnline { get; }
    Action<bool> StatusChanged { get; set; }
    void SetOnlineStatus(bool isOnline);
    Task InitializeAsync();
}
