/*
 * Adds the shared services to dependency injection, each as one instance for the app's lifetime.
 */
using Blazored.Toast.Services;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerDashboard.Shared.Services;

public static class DiRegistry
{
    public static IServiceCollection AddSharedImplementations(this IServiceCollection services)
    {
        // Singleton: Program.cs resolves the hub and notification services from the root.

        services.AddSingleton<IHubClient, HubClient>();
        // NotificationService hooks HubClient's event in its constructor, so with both as
        // singletons the hooked instance is the one that receives hub messages.
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IDeviceService, DeviceService>();
        services.AddSingleton<IToastService, ToastService>();

        return services;
    }
}
