/*
 * Key-value storage for the app: the auth ticket, the culture, typed items and files. The ticket
 * and culture calls come in both async and synchronous forms. ApiClient and HubClient use the
 * synchronous GetAuthTicket inside code that doesn't await.
 */
using CustomerDashboard.Domain.Auth;

namespace CustomerDashboard.Shared.Services.Interfaces;

public interface IStorageService
{
    Task<AuthTicket> GetAuthTicketAsync();
    Task SaveAuthTicketAsync(AuthTicket value);
    Task ClearAuthTicketAsync();
    Task SaveCultureAsync(string culture);
    Task<string> GetCultureAsync();
    void SetItem<T>(string key, T item);
    string GetItemAsString(string key);
    void SetItemAsString(string key, string value);
    void RemoveItem(string key);
    bool ContainKey(string key);
    T GetItem<T>(string key);
    AuthTicket GetAuthTicket();
    void SaveAuthTicket(AuthTicket value);
    void ClearAuthTicket();
    void SaveCulture(string culture);
    string GetCulture();
    Task SaveFileAsync<T>(string key, T item);
    Task<T> GetFileAsync<T>(string key);
    void RemoveFile(string key);
}
