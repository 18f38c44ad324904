/*
 * Reads devices, either as a list or a single one by id.
 */
using CustomerDashboard.Domain.Models;

namespace CustomerDashboard.Shared.Services.Interfaces;

public interface IDeviceService
{
    Task<List<Device>> GetDevicesAsync();
    Task<Device> GetDeviceAsync(string id);
}
