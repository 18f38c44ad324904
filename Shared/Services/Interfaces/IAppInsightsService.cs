/*
 * Telemetry: set the key and user once, then send named events with properties.
 */
namespace CustomerDashboard.Shared.Services.Interfaces;

public interface IAppInsightsService
{
    Task InitializeAsync(string instrumentationKey, string email, string customerId);
    Task TrackEventAsync(string name, Dictionary<string, object> properties);
}
