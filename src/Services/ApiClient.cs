using System.Net.Http.Headers;
using System.Net.Http.Json;
using CustomerDashboard.Shared.Services.Interfaces;

namespace CustomerDashboard.Client.Services;

/// <summary>
/// Typed client of the dashboard API: each request carries the stored ticket's id token as its
/// bearer token, and bodies go both ways as JSON.
/// </summary>
public class ApiClient : IApiClient
{
    private readonly HttpClient httpClient;
    private readonly IStorageService localStorageService;

    public ApiClient(HttpClient httpClient, IStorageService localStorageService)
    {
        this.httpClient = httpClient;
        this.localStorageService = localStorageService;
    }

    public async Task<T> GetAsync<T>(string url)
    {
        SetCredentials();
        return await httpClient.GetFromJsonAsync<T>(url);
    }

    public async Task<HttpResponseMessage> PostAsync(string url, object content, string query = null)
    {
        SetCredentials();
        return await httpClient.PostAsJsonAsync(query is null ? url : $"{url}?{query}", content);
    }

    public void ClearCredentials()
    {
        httpClient.DefaultRequestHeaders.Authorization = null;
    }

    private void SetCredentials()
    {
        var ticket = localStorageService.GetAuthTicket();
        httpClient.DefaultRequestHeaders.Authorization =
            ticket is null ? null : new AuthenticationHeaderValue("Bearer", ticket.IdToken);
    }
}
