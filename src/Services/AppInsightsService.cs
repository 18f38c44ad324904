/*
 * InitializeAsync stores the key and user in fields, and every later event reads them, so a second
 * InitializeAsync changes the user on all following events. The endpoint is read from
 * configuration on each call and must end with a slash.
 */
using System.Net.Http.Json;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CustomerDashboard.Client.Services;

/// <summary>
/// Sends each tracked event as an Application Insights event envelope to
/// {AppInsights:Endpoint}v2/track. Until InitializeAsync gives it a key and a user, events are only
/// logged.
/// </summary>
public class AppInsightsService : IAppInsightsService
{
    private readonly ILogger<AppInsightsService> logger;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IConfiguration configuration;
    private string instrumentationKey;
    private string email;
    private string customerId;

    public AppInsightsService(ILogger<AppInsightsService> logger,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration)
    {
        this.logger = logger;
        this.httpClientFactory = httpClientFactory;
        this.configuration = configuration;
    }

    public async Task InitializeAsync(string instrumentationKey, string email, string customerId)
    {
        this.instrumentationKey = instrumentationKey;
        this.email = email;
        this.customerId = customerId;
        // There is no async work here; the await only satisfies the async signature.
        await Task.CompletedTask;
    }

    public async Task TrackEventAsync(string name, Dictionary<string, object> properties)
    {
        logger.LogDebug("Track event {name}", name);
        // Events tracked before InitializeAsync are dropped, not kept for later sending.
        if (instrumentationKey is null)
            return;

        // System.Text.Json keeps the anonymous members' names as written, giving keys such as iKey
        // and baseData. For example, TrackEventAsync("install-app", ...) puts "name":"install-app"
        // inside data.baseData.
        var envelope = new
        {
            name = "Microsoft.ApplicationInsights.Event",
            iKey = instrumentationKey,
            time = DateTime.UtcNow,
            tags = new Dictionary<string, string>
            {
                ["ai.user.authUserId"] = email,
                ["ai.user.accountId"] = customerId
            },
            data = new { baseType = "EventData", baseData = new { ver = 2, name, properties } }
        };
        // Each event uses a new client from the factory. The response is not inspected, and a
        // transport exception reaches the caller.
        await httpClientFactory.CreateClient()
            .PostAsJsonAsync($"{configuration["AppInsights:Endpoint"]}v2/track", envelope);
    }
}
