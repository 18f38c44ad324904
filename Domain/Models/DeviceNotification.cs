/*
 * One message for a device, linked back by DeviceId, with its creation time.
 */
namespace CustomerDashboard.Domain.Models;

public class DeviceNotification
{
    public string Id { get; set; }
    public string DeviceId { get; set; }
    public string Message { get; set; }
    public DateTime Created { get; set; }
}
