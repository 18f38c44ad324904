/*
 * A device and its notifications; the list starts empty rather than null.
 */
namespace CustomerDashboard.Domain.Models;

public class Device
{
    public string Id { get; set; }
    public string Name { get; set; }
    public List<DeviceNotification> Notifications { get; set; } = new();
}
