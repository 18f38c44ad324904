// Stand-in server, not the real backend: it stands in for the customer dashboard's API, its
// sign-in service, its push key, its notification hub and the telemetry endpoint, with all state
// in memory. Its tokens are unsigned JWTs that its own sign-in form makes.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using CustomerDashboard.Domain.Models;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors();
builder.Services.AddSignalR();
var app = builder.Build();
app.UseCors(policy => policy.WithOrigins(app.Configuration["AppOrigin"]!)
    .AllowAnyHeader().AllowAnyMethod().AllowCredentials());

var users = new ConcurrentDictionary<string, User>();
var subscriptions = new ConcurrentDictionary<string, PushSubscription>();
var devices = new ConcurrentDictionary<string, (string CustomerId, Device Device)>();
var events = new ConcurrentQueue<JsonElement>();
using var pushKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var publicKey = pushKey.ExportParameters(false).Q;
var publicKeyText = Base64Url.EncodeToString([4, .. publicKey.X!, .. publicKey.Y!]);

// Sign-in: a form whose submission returns to redirect_uri with an id_token.
app.MapGet("authorize", (string redirect_uri, string? ui_locales, string? id_token_hint) =>
{
    var hint = id_token_hint is null ? new() : Token.Read(id_token_hint);
    string Field(string name, string? value) =>
        $"<p><label>{name} <input name=\"{name}\" value=\"{WebUtility.HtmlEncode(value)}\"></label></p>";
    return Results.Content($"""
        <!DOCTYPE html><title>Sign in</title><link rel="icon" href="data:,"><form method="post">
        <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirect_uri)}">
        {Field("email", hint.GetValueOrDefault("email"))}{Field("name", hint.GetValueOrDefault("name"))}
        {Field("customer_id", hint.GetValueOrDefault("customer_id"))}
        {Field("locale", ui_locales ?? hint.GetValueOrDefault("locale"))}<button>Sign in</button></form>
        """, "text/html");
});
app.MapPost("authorize", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
    {
        ["email"] = form["email"].ToString(), ["name"] = form["name"].ToString(),
        ["customer_id"] = form["customer_id"].ToString(), ["locale"] = form["locale"].ToString(),
        ["exp"] = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds()
    });
    var idToken = $"{Base64Url.EncodeToString("{\"alg\":\"none\"}"u8)}.{Base64Url.EncodeToString(payload)}.";
    return Results.Redirect($"{form["redirect_uri"]}?id_token={idToken}");
});

// API: the bearer token's customer scopes every call.
var api = app.MapGroup("api").AddEndpointFilter(async (context, next) =>
    Token.CustomerOf(context.HttpContext) is null ? Results.Unauthorized() : await next(context));
api.MapPost("Users", (User user) =>
{
    users[user.Email] = user;
    app.Logger.LogInformation("User {Email}: {Name}, customer {CustomerId}, locale {Locale}",
        user.Email, user.Name, user.CustomerId, user.Locale);
});
api.MapGet("settings/pk", () => Results.Json(publicKeyText));
api.MapGet("settings/ik", () => Results.Json(app.Configuration["InstrumentationKey"]));
api.MapGet("users/clientSettings/{clientId}", (HttpContext context, string clientId) =>
{
    var subscription = subscriptions.GetValueOrDefault($"{Token.CustomerOf(context)}/{clientId}");
    return new ClientSettings { PushSubscriptionExists = subscription is not null, PushSubscriptionActive = subscription?.Active == true };
});
api.MapPost("users/subscribe", (HttpContext context, PushSubscription subscription) =>
    subscriptions[$"{Token.CustomerOf(context)}/{subscription.ClientId}"] = subscription);
api.MapPost("users/setSubscriptionState", (HttpContext context, string client, bool active) =>
{
    if (!subscriptions.TryGetValue($"{Token.CustomerOf(context)}/{client}", out var subscription))
        return Results.NotFound();
    subscription.Active = active;
    return Results.Ok();
});
api.MapGet("devices", (HttpContext context) =>
    devices.Values.Where(x => x.CustomerId == Token.CustomerOf(context)).Select(x => x.Device));
api.MapGet("devices/{id}", (HttpContext context, string id) =>
    devices.TryGetValue(id, out var x) && x.CustomerId == Token.CustomerOf(context) ? Results.Ok(x.Device) : Results.NotFound());

// Feed for trying the app, without a token.
app.MapPost("api/devices", (NewDevice request) =>
{
    var device = new Device { Id = Guid.NewGuid().ToString("N"), Name = request.Name };
    devices[device.Id] = (request.CustomerId, device);
    return device;
});
app.MapPost("api/devices/{id}/notifications", async (string id, NewNotification request, IHubContext<NotificationHub> hub) =>
{
    if (!devices.TryGetValue(id, out var x))
        return Results.NotFound();
    var notification = new DeviceNotification
        { Id = Guid.NewGuid().ToString("N"), DeviceId = id, Message = request.Message, Created = DateTime.UtcNow };
    x.Device.Notifications.Add(notification);
    await hub.Clients.Group(x.CustomerId).SendAsync("Notification", notification);
    return Results.Ok(notification);
});
app.MapHub<NotificationHub>("hubs/notifications");

// Telemetry: keeps each envelope and lists them.
app.MapPost("v2/track", (JsonElement envelope) => events.Enqueue(envelope));
// Unlike Application Insights, whose track endpoint only receives telemetry, this stub also
// answers GET with every envelope posted so far.
app.MapGet("v2/track", () => events);

app.Run();

record NewDevice(string CustomerId, string Name);

record NewNotification(string Message);

/// <summary>Each connection joins the group of its token's customer.</summary>
class NotificationHub : Hub
{
    public override async Task OnConnectedAsync()
    {
        var customer = Token.CustomerOf(Context.GetHttpContext()!);
        if (customer is null)
            Context.Abort();
        else
            await Groups.AddToGroupAsync(Context.ConnectionId, customer);
    }
}

static class Token
{
    public static Dictionary<string, string> Read(string jwt) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(Base64Url.DecodeFromChars(jwt.Split('.')[1]))!
            .ToDictionary(x => x.Key, x => x.Value.ToString());

    /// <summary>The customer of the request's bearer token (or SignalR's access_token) while it is unexpired.</summary>
    public static string? CustomerOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        var jwt = header.StartsWith("Bearer ") ? header[7..] : context.Request.Query["access_token"].ToString();
        try
        {
            var claims = Read(jwt);
            return long.Parse(claims["exp"]) > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims["customer_id"] : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
