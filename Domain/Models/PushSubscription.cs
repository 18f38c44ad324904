/*
 * Describes one client's Web Push endpoint with its p256dh and auth keys, plus the client id,
 * whether it is active, its platform and its locale.
 */
using CustomerDashboard.Domain.Enums;

namespace CustomerDashboard.Domain.Models;

public class PushSubscription
{
    public string Url { get; set; }
    public string P256dh { get; set; }
    public string Auth { get; set; }
    public string ClientId { get; set; }
    public string VapidPublicKey { get; set; }
    public bool Active { get; set; }
    public DevicePlatformType DevicePlatform { get; set; }
    public string Locale { get; set; }
}
