/*
 * Coordinates the browser-side setup that follows sign-in. It keeps a per-browser client id, asks
 * the server for a push public key and a telemetry key, copies the server's push subscription
 * state into local storage, and sends the user to the push or install prompt pages unless a stored
 * postpone date is still ahead. Sign-in reaches it through the user service's UserAuthenticated
 * event, and sign-out through UserAuthenticationStateChanged, which sends the browser to the login
 * page. Browser work goes through JS interop functions. The active flag, the subscription url hash
 * and the postpone dates and counts live in local storage under the constants declared below.
 */
using CustomerDashboard.Client.Services.Interfaces;
using CustomerDashboard.Domain.Enums;
using CustomerDashboard.Domain.Models;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;

namespace CustomerDashboard.Client.Services;

public class AppService : IAppService
{
    private readonly IJSRuntime jSRuntime;
    private readonly ILogger<AppService> logger;
    private readonly IApiClient apiClient;
    private readonly IStorageService localStorageService;
    private readonly NavigationManager navigationManager;
    private readonly IAppInsightsService appInsightsService;
    /// <summary>
    /// Fetched from the server once and then reused. Every push interop call passes it, so it has
    /// to be loaded before those calls run.
    /// </summary>
    private string publicKey;
    private string instrumentationKey;
    private readonly string clientId;
    /// <summary>
    /// Key holding the hash of the last subscription url the server accepted, so the same endpoint
    /// is not registered twice.
    /// </summary>
    private const string HashKey = "subscription";
    /// <summary>
    /// Stored active flag. When this key is absent, both SubscribeOrUpdateAsync and
    /// GetSubscriptionStateAsync treat push as enabled.
    /// </summary>
    private const string PushNotificationsEnableKey = "push-notifications-enabled";
    private const string PushDataKey = "push";
    private const string InstallDataKey = "install";
    /// <summary>
    /// Appended to "push" or "install" to form the per-prompt postpone keys, for example
    /// "push-postpone-date".
    /// </summary>
    private const string DateKeySuffix = "-postpone-date";
    private const string CountKeySuffix = "-postpone-count";

    public AppService(IJSRuntime jSRuntime,
        ILogger<AppService> logger,
        IApiClient apiClient,
        IStorageService localStorageService,
        NavigationManager navigationManager,
        IUserService userService,
        IAppInsightsService appInsightsService)
    {
        this.jSRuntime = jSRuntime;
        this.logger = logger;
        this.apiClient = apiClient;
        this.localStorageService = localStorageService;
        this.navigationManager = navigationManager;
        this.appInsightsService = appInsightsService;

        // Read from synchronous storage in the constructor, so the id stays fixed for the lifetime
        // of this service.
        clientId = GetClientId();
        userService.UserAuthenticated += OnUserServiceUserAuthenticated;
        userService.UserAuthenticationStateChanged += OnUserAuthenticationStateChanged;
    }

    private void OnUserAuthenticationStateChanged(bool authenticated)
    {
        if (!authenticated)
        {
            navigationManager.NavigateTo("login");
        }
    }

    /// <summary>
    /// async void because it is an event handler; exceptions here are not observed by the caller,
    /// so they are logged here.
    /// </summary>
    private async void OnUserServiceUserAuthenticated(User user)
    {
        try
        {
            // The server's active flag is copied into local storage first, and only when the
            // server reports that a subscription exists. CheckPushNotificationsAsync later posts
            // the subscription with whatever flag is stored.
            var clientSettings = await GetClientSettingsAsync();
            if (clientSettings is {PushSubscriptionExists: true})
            {
                localStorageService.SetItem(PushNotificationsEnableKey, clientSettings.PushSubscriptionActive);
            }

            logger.LogDebug("Let's check for push notifications.");
            // The public key must be loaded before the push check, because the interop calls
            // inside that check pass publicKey.
            await ObtainPublicKeyAsync();
            await ObtainInstrumentationKeyAsync();
            await CheckPushNotificationsAsync();

            // Telemetry is started only when the server returned a non-blank key.
            if (!string.IsNullOrWhiteSpace(instrumentationKey))
                await appInsightsService.InitializeAsync(instrumentationKey, user.Email, user.CustomerId);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Push and telemetry setup after sign-in failed.");
        }
    }

    private string GetClientId()
    {
        // The id is a lower-case GUID stored under "client", so this browser reuses it across
        // sessions until its storage is cleared.
        var clientId = localStorageService.GetItemAsString("client");
        if (!string.IsNullOrWhiteSpace(clientId))
        {
            return clientId;
        }

        clientId = Guid.NewGuid().ToString().ToLowerInvariant();
        localStorageService.SetItemAsString("client", clientId);
        return clientId;
    }

    private async Task ObtainPublicKeyAsync()
    {
        if (string.IsNullOrWhiteSpace(publicKey))
        {
            publicKey = await apiClient.GetAsync<string>("api/settings/pk");
            logger.LogDebug("Obtained PublicKey: {pk}", publicKey);
        }
    }

    private async Task ObtainInstrumentationKeyAsync()
    {
        if (string.IsNullOrWhiteSpace(instrumentationKey))
        {
            instrumentationKey = await apiClient.GetAsync<string>("api/settings/ik");
            // Only the first five characters of the key are written to the log.
            logger.LogDebug("Obtained InstrumentationKey: {ik}", string.IsNullOrWhiteSpace(instrumentationKey) ? "NULL" : instrumentationKey[..5]);
        }
    }

    public async Task RequestPushNotificationSubscriptionAsync()
    {
        logger.LogDebug("Client name: {client}", clientId);
        var subscription = await jSRuntime.InvokeAsync<PushSubscription>("blazorPushNotifications.requestSubscription", publicKey);
        // Returns early when the browser gave no subscription or when the url hash matches the
        // stored one. In that case the postpone keys are left unchanged.
        if (subscription is null || IsSubscribed(subscription))
        {
            return;
        }

        subscription.ClientId = clientId;
        var result = await SubscribeOrUpdateAsync(subscription);
        logger.LogDebug("Subscription: {sub}", subscription);
        if (result)
        {
            // The hash is stored only when the server accepted the subscription, so a failed post
            // is tried again on the next request.
            localStorageService.SetItemAsString(HashKey, GetHashCode(subscription.Url));
        }

        logger.LogDebug("Client subscribed to push notifications: {result}", result);
        // Both postpone keys are cleared whatever the server returned. The next postpone therefore
        // counts from one again, which gives a seven-day delay.
        localStorageService.RemoveItem($"{PushDataKey}{DateKeySuffix}");
        localStorageService.RemoveItem($"{PushDataKey}{CountKeySuffix}");
    }

    public async Task CheckPushNotificationsAsync()
    {
        var isSubscribed = await IsSubscribedToPushNotificationsAsync();
        logger.LogDebug("CHECK PUSH NOTIFICATIONS > {enabled}", isSubscribed);
        if (isSubscribed)
        {
            // An existing browser subscription is re-posted on every check, so the server receives
            // the current client id, key, locale and active flag.
            var subscription = await GetPushSubscriptionAsync();
            subscription.ClientId = clientId;
            subscription.VapidPublicKey = publicKey;
            await SubscribeOrUpdateAsync(subscription);
            logger.LogDebug("Updated subscription {s}", subscription);
        }

        var postponed = GetPostponedTime(PushDataKey);
        logger.LogDebug("Push notification subscribed: {sub}, postponed: {postponed}", isSubscribed, postponed);
        // The prompt opens only when there is no subscription and the postpone time has passed.
        // With no stored date that time is DateTime.MinValue, so a first visit goes straight to
        // "/push".
        if (!isSubscribed && (DateTime.Now.Subtract(postponed).TotalMinutes > 0))
        {
            navigationManager.NavigateTo("/push");
        }
    }

    public async Task PostponePushNotificationsPromptAsync()
    {
        await PostponeAsync(PushDataKey);
    }

    private async Task PostponeAsync(string key)
    {
        var dateKey = $"{key}{DateKeySuffix}";
        var countKey = $"{key}{CountKeySuffix}";

        // A missing or unparsable count becomes 0, so each postpone adds a week to the delay: 7
        // days the first time, then 14, then 21. The count is written with SetItem, and its JSON
        // form for 2 is the text "2", which parses back here.
        int.TryParse(localStorageService.GetItemAsString(countKey), out var count);
        count++;
        // Stored as the ToBinary long written out as text, which GetPostponedTime turns back into
        // a DateTime.
        localStorageService.SetItemAsString(dateKey, DateTime.Now.AddDays(7 * count).ToBinary().ToString());
        localStorageService.SetItem(countKey, count);

        await Task.CompletedTask;
    }

    private DateTime GetPostponedTime(string key)
    {
        var data = localStorageService.GetItemAsString($"{key}{DateKeySuffix}");
        // A fallback of one hour ago, which counts as already passed. It is returned only when
        // FromBinary throws.
        var postpone = DateTime.Now.AddHours(-1);
        try
        {
            // A missing value parses to 0, and FromBinary(0) gives DateTime.MinValue.
            long.TryParse(data, out var binary);
            postpone = DateTime.FromBinary(binary);
        }
        catch
        {
            logger.LogDebug("Postponed until ======> {p}", postpone);
            return postpone;
        }

        return postpone;
    }

    public async Task<bool> IsSubscribedToPushNotificationsAsync()
    {
        return
            await jSRuntime.InvokeAsync<bool>("blazorPushNotifications.isSubscribed", publicKey);
    }

    private async Task<PushSubscription> GetPushSubscriptionAsync()
    {
        return
            await jSRuntime.InvokeAsync<PushSubscription>("blazorPushNotifications.getSubscription", publicKey);
    }


    public async Task CheckInstallationStatusAsync()
    {
        var isReadyToInstall = await IsReadyToInstallAsync();
        var postponed = GetPostponedTime(InstallDataKey);
        logger.LogDebug("Ready to install: {ready}, postponed: {postponed}", isReadyToInstall, postponed);
        if (isReadyToInstall && (DateTime.Now.Subtract(postponed).TotalMinutes > 0))
        {
            navigationManager.NavigateTo("/install");
        }
    }

    public async Task<bool> IsReadyToInstallAsync()
    {
        try
        {
            // Any interop failure is reported as not ready, so no install prompt is shown.
            return await jSRuntime.InvokeAsync<bool>("isReadyToInstall");
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async Task PostponeInstallationAsync()
    {
        await PostponeAsync(InstallDataKey);
    }

    public async Task InstallAppAsync()
    {
        await jSRuntime.InvokeVoidAsync("installApp");
    }

    public async Task SetSubscriptionStateAsync(bool active)
    {
        // Sends the client id and the flag as a query string with no body. The local flag is
        // written only after the awaited post returns.
        await apiClient.PostAsync("api/users/setSubscriptionState", null, $"client={clientId}&active={active}");
        localStorageService.SetItem(PushNotificationsEnableKey, active);
    }

    public async Task<bool> GetSubscriptionStateAsync()
    {
        await Task.CompletedTask;
        // An absent key means enabled, the same rule SubscribeOrUpdateAsync uses.
        return !localStorageService.ContainKey(PushNotificationsEnableKey)
               || localStorageService.GetItem<bool>(PushNotificationsEnableKey);
    }

    private async Task<ClientSettings> GetClientSettingsAsync()
    {
        return await apiClient.GetAsync<ClientSettings>($"api/users/clientSettings/{clientId}");
    }

    private bool IsSubscribed(PushSubscription subscription)
    {
        var data = localStorageService.GetItemAsString(HashKey);
        // Compares the stored text with a fresh hash of the url. When nothing is stored, the
        // result is false.
        var result = GetHashCode(subscription.Url).Equals(data);
        logger.LogDebug("Is already subscribed: {subscribed}", result);
        return result;
    }

    private async Task<bool> SubscribeOrUpdateAsync(PushSubscription subscription)
    {
        var flag = !localStorageService.ContainKey(PushNotificationsEnableKey) ||
                   localStorageService.GetItem<bool>(PushNotificationsEnableKey);
        logger.LogDebug("SUBSCRIBE OR UPDATE > {enabled}", flag);
        subscription.Active = flag;
        subscription.DevicePlatform = DevicePlatformType.Browser;
        subscription.Locale = localStorageService.GetCulture();
        var result = await apiClient
            .PostAsync("api/users/subscribe", subscription);
        // Writing the flag back turns the default of true into a stored value once a subscription
        // has been posted, whatever the response.
        localStorageService.SetItem(PushNotificationsEnableKey, subscription.Active);
        return result.IsSuccessStatusCode;
    }

    private static string GetHashCode(string str)
    {
        // Even-position characters feed seed and odd-position characters feed value; each step is
        // x times 33, xor the character, and int overflow wraps in the default unchecked context.
        // For "ab", seed takes 'a', value takes 'b', and the loop ends at index 2. For "a", the
        // break stops the loop before it reads past the end. Unlike string.GetHashCode, which .NET
        // randomizes per process, this result is the same on every page load, so a stored hash can
        // be compared later.
        var seed = 352654597;
        var value = seed;
        for (var index = 0; index < str.Length; index += 2)
        {
            seed = ((seed << 5) + seed) ^ str[index];
            if (index == str.Length - 1)
            {
                break;
            }

            value = ((value << 5) + value) ^ str[index + 1];
        }

        return $"{seed + value * 1566083941}";
    }
}
