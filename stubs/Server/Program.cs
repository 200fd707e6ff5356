// Stand-in for the EasyConnect server: devices, the token check, the hub and a plain sign-in page, all in memory.
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();

app.MapPost("/devices", (Device d) => ScreenHub.Keys[d.Id] = d.PublicKey);
app.Use(async (context, next) =>
{
    var request = context.Request;
    var id = (request.Query["access_token"].FirstOrDefault() ?? request.Headers.Authorization.ToString().Replace("Bearer ", "")).Split('.')[0];
    context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, id)], "token"));
    if (request.Path.StartsWithSegments("/hub") && !ScreenHub.Keys.ContainsKey(id)) context.Response.StatusCode = 401;
    else await next();
});
app.MapHub<ScreenHub>("/hub");
app.MapGet("/login", () => Results.Content("<form method=post>E-post: <input name=email> <button>Logga in</button></form>", "text/html"));
app.MapPost("/login", async (string device, HttpRequest request, IHubContext<ScreenHub> hub) =>
{
    var email = ScreenHub.Accounts[device] = (await request.ReadFormAsync())["email"].ToString();
    await hub.Clients.User(device).SendAsync("AccountChanged", new { email });
    return "Du är inloggad.";
});
app.MapGet("/account", (string device) => "Konto: " + (ScreenHub.Accounts.GetValueOrDefault(device) ?? "inte inloggad"));
app.Run();

record Device(string Id, string PublicKey);

record Session(string Id, string Sharer, string Viewer, string ViewerName);

sealed class ScreenHub(IHubContext<ScreenHub> hub, IConfiguration config) : Hub
{
    public static readonly ConcurrentDictionary<string, string> Keys = new(), Codes = new(), Connections = new(), Accounts = new();
    private static readonly ConcurrentDictionary<string, Session> Sessions = new();

    private string Me => Context.UserIdentifier!;

    private static string NewCode(string id) => Codes[id] = Random.Shared.Next(1000000).ToString("D6");

    private Task Send(Session s, string method, params object?[] args) => hub.Clients.Users(s.Sharer, s.Viewer).SendCoreAsync(method, args);

    private async Task End(Session s, string reason)
    {
        if (Sessions.TryRemove(s.Id, out _)) await Send(s, "SessionEnded", s.Id, reason);
    }

    private static Session Get(string sessionId) => Sessions.TryGetValue(sessionId, out var s) ? s : throw new HubException("Sessionen finns inte.");

    public override async Task OnConnectedAsync()
    {
        if (Connections.TryGetValue(Me, out var old)) await Clients.Client(old).SendAsync("Replaced");
        Connections[Me] = Context.ConnectionId;
        var account = Accounts.TryGetValue(Me, out var email) ? new { email } : null;
        await Clients.Caller.SendAsync("Welcome", new { id = Me, code = Codes.GetValueOrDefault(Me) ?? NewCode(Me), account });
    }

    // En ersatt anslutning avslutar inga sessioner.
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Connections.TryRemove(new(Me, Context.ConnectionId)))
            foreach (var s in Sessions.Values.Where(s => s.Sharer == Me || s.Viewer == Me)) await End(s, "Den andra datorn kopplade ner.");
    }

    private string Page(string name) => $"http://{Context.GetHttpContext()!.Request.Host}/{name}?device={Me}";

    public string StartLogin() => Page("login");

    public string StartAccountPage() => Page("account");

    public Task Logout()
    {
        Accounts.TryRemove(Me, out _);
        return Clients.User(Me).SendAsync("AccountChanged", null);
    }

    public string NewCode() => NewCode(Me);

    public async Task<string> RequestView(string targetId, string code, string name)
    {
        if (!Connections.ContainsKey(targetId) || Codes.GetValueOrDefault(targetId) != code) throw new HubException("Fel ID eller kod.");
        var s = new Session(Guid.NewGuid().ToString("N"), targetId, Me, name);
        Sessions[s.Id] = s;
        await Clients.User(targetId).SendAsync("SessionRequested", s.Id, name, Me);
        return s.Id;
    }

    public async Task RespondToRequest(string sessionId, bool accept)
    {
        var s = Get(sessionId);
        if (!accept)
        {
            Sessions.TryRemove(sessionId, out _);
            await Clients.User(s.Viewer).SendAsync("SessionEnded", sessionId, "Kunden sa nej.");
            return;
        }
        await Clients.User(s.Sharer).SendAsync("SessionStarted", sessionId, "sharer", s.ViewerName);
        await Clients.User(s.Viewer).SendAsync("SessionStarted", sessionId, "viewer", s.Sharer);
        await Clients.User(s.Sharer).SendAsync("CodeChanged", NewCode(s.Sharer));
        if (Accounts.ContainsKey(s.Viewer)) return;
        var minutes = config.GetValue("SessionMinutes", 15.0);
        await Send(s, "SessionLimit", sessionId, DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeMilliseconds());
        _ = Task.Delay(TimeSpan.FromMinutes(minutes)).ContinueWith(_ => End(s, "Tiden för sessionen är slut."));
    }

    public Task Signal(string sessionId, string payload)
    {
        var s = Get(sessionId);
        return Clients.User(s.Sharer == Me ? s.Viewer : s.Sharer).SendAsync("Signal", sessionId, payload);
    }

    public Task EndSession(string sessionId) => End(Get(sessionId), "Sessionen avslutades.");

    public JsonElement GetIceServers() => JsonDocument.Parse(config["IceServers"] ?? "[]").RootElement;

    public Task RequestControl(string sessionId)
    {
        var s = Get(sessionId);
        return Clients.User(s.Sharer).SendAsync("ControlRequested", sessionId, s.ViewerName);
    }

    public Task RespondToControl(string sessionId, bool granted, string? reason) =>
        Send(Get(sessionId), "ControlChanged", sessionId, granted, reason);

    public Task RevokeControl(string sessionId) => Send(Get(sessionId), "ControlChanged", sessionId, false, "Kontrollen togs tillbaka.");
}
