/*
 * Flags for whether a client's push subscription exists and is switched on.
 */
namespace CustomerDashboard.Domain.Models;

public class ClientSettings
{
    public bool PushSubscriptionExists { get; set; }
    public bool PushSubscriptionActive { get; set; }
}
