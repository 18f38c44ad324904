/*
 * Builds a SignalR connection when IUserService reports a sign-in, and stops it on sign-out. The
 * hub URL is Api:BaseUri followed directly by hubs/notifications, so the base URI must end with a
 * slash. The access token is taken from storage whenever the connection connects, not captured
 * once at sign-in.
 */
using CustomerDashboard.Domain.Models;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CustomerDashboard.Shared.Services;

/// <summary>
/// Listens to the API's notification hub while a user is signed in and raises
/// NotificationReceived for each Notification message.
/// </summary>
public class HubClient : IHubClient
{
    private readonly ILogger<HubClient> logger;
    private readonly IStorageService localStorageService;
    private readonly IConfiguration configuration;
    private HubConnection connection;

    public HubClient(ILogger<HubClient> logger,
        IUserService userService,
        IStorageService localStorageService,
        IConfiguration configuration)
    {
        this.logger = logger;
        this.localStorageService = localStorageService;
        this.configuration = configuration;
        // The handlers are attached here, so the hub only connects if this instance was created
        // before UserAuthenticated fires.
        userService.UserAuthenticated += OnUserAuthenticated;
        userService.OnSignOut += OnSignOut;
    }

    public Action<DeviceNotification> NotificationReceived { get; set; }

    /// <summary>
    /// The method is async void, so StartAsync failures are caught and logged here, and the
    /// connection is left unstarted. Automatic reconnect only covers connections that drop after a
    /// successful start, so no retry follows a failed first start.
    /// </summary>
    private async void OnUserAuthenticated(User user)
    {
        connection = new HubConnectionBuilder()
            .WithUrl($"{configuration["Api:BaseUri"]}hubs/notifications", options =>
                options.AccessTokenProvider = () => Task.FromResult(localStorageService.GetAuthTicket()?.IdToken))
            .WithAutomaticReconnect()
            .Build();
        // The handler is bound before StartAsync, so messages that arrive right after connecting
        // have a handler.
        connection.On<DeviceNotification>("Notification", notification => NotificationReceived?.Invoke(notification));
        try
        {
            await connection.StartAsync();
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Can't connect to the notification hub");
        }
    }

    private async void OnSignOut(User user)
    {
        // The connection is null until the first sign-in. Stopping keeps the instance, and the
        // next sign-in replaces it.
        if (connection is not null)
            await connection.StopAsync();
    }
}
