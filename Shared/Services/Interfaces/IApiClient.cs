/*
 * API access: typed JSON GET, JSON POST with an optional query, and credential reset.
 */
namespace CustomerDashboard.Shared.Services.Interfaces;

public interface IApiClient
{
    Task<T> GetAsync<T>(string url);
    Task<HttpResponseMessage> PostAsync(string url, object content, string query = null);
    void ClearCredentials();
}
