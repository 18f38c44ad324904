/*
 * Reads devices through IApiClient, which attaches the stored ticket's token to each request. The
 * whole list comes from api/devices and a single device from api/devices/{id}. Each call returns
 * whatever the JSON response deserializes to.
 */
using CustomerDashboard.Domain.Models;
using CustomerDashboard.Shared.Services.Interfaces;

namespace CustomerDashboard.Shared.Services;

public class DeviceService : IDeviceService
{
    private readonly IApiClient apiClient;

    public DeviceService(IApiClient apiClient)
    {
        this.apiClient = apiClient;
    }

    public async Task<List<Device>> GetDevicesAsync()
    {
        return await apiClient.GetAsync<List<Device>>("api/devices");
    }

    public async Task<Device> GetDeviceAsync(string id)
    {
        return await apiClient.GetAsync<Device>($"api/devices/{id}");
    }
}
