/*
 * Tracks whether the browser is online. InitializeAsync gives JS a reference to this instance, so
 * later connectivity changes arrive through SetOnlineStatus, which updates IsOnline and raises
 * StatusChanged.
 */
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace CustomerDashboard.Client.Services;

public class ConnectivityService : IConnectivityService
{
    private readonly ILogger<ConnectivityService> logger;
    private readonly IJSRuntime jSRuntime;
    /// <summary>
    /// Assumed online until InitializeAsync reads the real status.
    /// </summary>
    public bool IsOnline { get; private set; } = true;

    public ConnectivityService(ILogger<ConnectivityService> logger, IJSRuntime jSRuntime)
    {
        this.logger = logger;
        this.jSRuntime = jSRuntime;
    }

    public Action<bool> StatusChanged { get; set; }

    [JSInvokable]
    public void SetOnlineStatus(bool isOnline)
    {
        IsOnline = isOnline;
        StatusChanged?.Invoke(isOnline);
    }

    public async Task InitializeAsync()
    {
        var dotNetObjRef = DotNetObjectReference.Create(this);
        await jSRuntime.InvokeVoidAsync("window.registerOnlineStatusHandler", dotNetObjRef);
        var isOnline = await jSRuntime.InvokeAsync<bool>("window.getConnectionStatus");
        IsOnline = isOnline;
        // At start-up StatusChanged fires only when the browser is online. An offline start just
        // sets IsOnline.
        if (IsOnline)
        {
            StatusChanged?.Invoke(true);
        }

        logger.LogDebug("Connectivity status, is online: {online}", IsOnline);
    }
}
