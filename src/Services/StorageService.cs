/*
 * Wraps Blazored local storage in two sets of methods over the same browser store: awaitable ones
 * built on ILocalStorageService and blocking ones built on ISyncLocalStorageService. Both sets use
 * the same keys, so a culture saved with SaveCultureAsync can be read back with GetCulture. Auth
 * ticket reads return null when loading fails. The file helpers keep JSON entries under the key
 * plus ".json" and log failures instead of throwing.
 */
using Blazored.LocalStorage;
using CustomerDashboard.Domain.Auth;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace CustomerDashboard.Client.Services;

public class StorageService : IStorageService
{
    private const string AuthTicketKey = "auth-ticket";
    private const string CultureKey = "locale";
    private readonly ILogger<StorageService> logger;
    private readonly ILocalStorageService localStorage;
    private readonly ISyncLocalStorageService localSyncStorageService;

    public StorageService(ILogger<StorageService> logger
        , ILocalStorageService localStorage
        , ISyncLocalStorageService localSyncStorageService
    )
    {
        this.logger = logger;
        this.localStorage = localStorage;
        this.localSyncStorageService = localSyncStorageService;
    }

    #region Async-for JS

    public async Task<AuthTicket> GetAuthTicketAsync()
    {
        try
        {
            // Any failure while reading or deserializing is logged by its message only and gives
            // null.
            return await localStorage.GetItemAsync<AuthTicket>(AuthTicketKey);
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            return null;
        }
    }

    public async Task SaveAuthTicketAsync(AuthTicket value)
    {
        await localStorage.SetItemAsync(AuthTicketKey, value);
    }

    public async Task ClearAuthTicketAsync()
    {
        await localStorage.RemoveItemAsync(AuthTicketKey);
    }

    public async Task SaveCultureAsync(string culture)
    {
        // The culture is stored as raw text rather than JSON, and the string-based getters read it
        // back the same way.
        await localStorage.SetItemAsStringAsync(CultureKey, culture);
    }

    public async Task<string> GetCultureAsync()
    {
        return await localStorage.GetItemAsStringAsync(CultureKey);
    }

    #endregion

    #region Sync-for CLR

    /// <summary>
    /// Values go through the library's JSON serializer. Read them back with GetItem of the same
    /// type, or with GetItemAsString when the raw stored text is wanted.
    /// </summary>
    public void SetItem<T>(string key, T item)
    {
        localSyncStorageService.SetItem(key, item);
    }

    public string GetItemAsString(string key)
    {
        return localSyncStorageService.GetItemAsString(key);
    }

    public void SetItemAsString(string key, string value)
    {
        localSyncStorageService.SetItemAsString(key, value);
    }

    public void RemoveItem(string key)
    {
        localSyncStorageService.RemoveItem(key);
    }

    public bool ContainKey(string key)
    {
        return localSyncStorageService.ContainKey(key);
    }

    public T GetItem<T>(string key)
    {
        return localSyncStorageService.GetItem<T>(key);
    }

    public AuthTicket GetAuthTicket()
    {
        try
        {
            // Follows the same null-on-failure rule as GetAuthTicketAsync, for callers that cannot
            // await.
            return localSyncStorageService.GetItem<AuthTicket>(AuthTicketKey);
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            return null;
        }
    }

    public void SaveAuthTicket(AuthTicket value)
    {
        localSyncStorageService.SetItem(AuthTicketKey, value);
    }

    public void ClearAuthTicket()
    {
        localSyncStorageService.RemoveItem(AuthTicketKey);
    }

    public void SaveCulture(string culture)
    {
        localSyncStorageService.SetItemAsString(CultureKey, culture);
    }

    public string GetCulture()
    {
        return localSyncStorageService.GetItemAsString(CultureKey);
    }

    public async Task SaveFileAsync<T>(string key, T item)
    {
        // The ".json" suffix keeps these entries apart from plain keys such as "locale". A failed
        // write is only logged, so the caller gets no signal.
        var fileName = key + ".json";
        try
        {
            await localStorage.SetItemAsync(fileName, item);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Can't save file with name {name}", fileName);
        }
    }

    public async Task<T> GetFileAsync<T>(string key)
    {
        var fileName = key + ".json";
        try
        {
            // On failure the default of T is returned, for example null for a class or 0 for an
            // int.
            return await localStorage.GetItemAsync<T>(fileName);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Can't read file with name {name}", fileName);
            return default;
        }
    }

    public void RemoveFile(string key)
    {
        var fileName = key + ".json";
        try
        {
            // Uses the blocking store, unlike the save and read helpers, so it can be called
            // without awaiting.
            localSyncStorageService.RemoveItem(fileName);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Can't remove file with name {name}", fileName);
        }
    }

    #endregion
}
