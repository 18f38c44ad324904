/*
 * Entry point of the WebAssembly client that registers services, builds the host, restores sign-in
 * state and the user's culture, and then runs the app. Registration must finish before the build,
 * and the culture is set before the run so components render with it.
 */
using System.Globalization;
using System.Reflection;
using Blazored.LocalStorage;
using CustomerDashboard.Client.Auth;
using CustomerDashboard.Client.Services;
using CustomerDashboard.Client.Services.Interfaces;
using CustomerDashboard.Shared;
using CustomerDashboard.Shared.Services;
using CustomerDashboard.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace CustomerDashboard.Client;

public static class DiRegistry
{
    /// <summary>
    /// Adds the client-side services as singletons, which share one instance for the whole browser
    /// session.
    /// </summary>
    public static IServiceCollection AddClientImplementations(this IServiceCollection services)
    {
        // Singleton

        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IStorageService, StorageService>();
        services.AddSingleton<IAppInsightsService, AppInsightsService>();
        services.AddSingleton<IAppService, AppService>();
        services.AddSingleton<IConnectivityService, ConnectivityService>();

        return services;
    }
}

public class Program
{
    public static async Task Main(string[] args)
    {
        var builder = WebAssemblyHostBuilder.CreateDefault(args);
        builder.RootComponents.Add<App>("#app");

        builder.Services.AddSharedImplementations();
        builder.Services.AddClientImplementations();

        builder.Logging.AddConfiguration(builder.Configuration.GetSection("Logging"));

        // The base address comes from the Api:BaseUri setting, and building the client throws if
        // that setting is missing.
        builder.Services.AddHttpClient<IApiClient, ApiClient>(client =>
            client.BaseAddress = new Uri(builder.Configuration.GetSection("Api:BaseUri").Value!));

        builder.Services.AddSingleton<AuthenticationStateProvider, TalmeviaAuthenticationProvider>();
        builder.Services.AddAuthorizationCore();

        builder.Services.AddBlazoredLocalStorageAsSingleton(config =>
            config.JsonSerializerOptions.WriteIndented = true);

        var sharedResourceName =
            new AssemblyName(typeof(SharedTranslation).GetTypeInfo().Assembly.FullName!);

        builder.Services.AddLocalization(options => options.ResourcesPath = "Resources");

        // Maps the non-generic localizer interface to the shared translation localizer.
        builder.Services.AddSingleton(typeof(IStringLocalizer),
            typeof(StringLocalizer<SharedTranslation>));

        var host = builder.Build();

        var logger = host.Services.GetService<ILogger<Program>>();

        // Resolving these services now creates them before the app starts running instead of on
        // first use.
        _ = host.Services.GetRequiredService<IAppService>();
        _ = host.Services.GetRequiredService<IHubClient>();
        _ = host.Services.GetRequiredService<INotificationService>();
        var apiClient = host.Services.GetService<IApiClient>();
        var userService = host.Services.GetRequiredService<IUserService>();

        try
        {
            // The cast gives null if another provider type is registered, and then restoring
            // sign-in is skipped.
            var authProvider = host.Services.GetRequiredService<AuthenticationStateProvider>() as TalmeviaAuthenticationProvider;

            if (authProvider != null)
                await authProvider.AuthenticateFromLocalStorageAsync();

            var currentCulture = await userService.GetCultureAsync();

            // With no stored culture the default culture stays; a name that CultureInfo does not
            // accept throws and goes to the catch.
            if (currentCulture is not null)
            {
                var cultureInfo = new CultureInfo(currentCulture);

                CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
            }
        }
        catch (Exception e)
        {
            // A failed sign-in restore or culture lookup is only logged, so the app still starts,
            // but any later steps in the try block are skipped.
            logger!.LogWarning(e.Message);
        }

        await host.RunAsync();
    }
}
