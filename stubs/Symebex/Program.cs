// Stand-in for the Symebex support backend: the field agent's API, and what support staff do in
// the web app, with the visits kept in memory.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
app.UseWebSockets();

var visits = new List<Visit>();
string Fresh() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
string Origin(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
string? Bearer(HttpContext ctx) => ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);
Visit? Find(Func<Visit, bool> match) { lock (visits) return visits.FirstOrDefault(match); }
Visit? Session(HttpContext ctx) =>
    Find(v => v.Token is not null && v.Token == Bearer(ctx) && !v.Revoked && v.ExpiresAt > DateTime.UtcNow);
object Chat(Visit v, HttpContext ctx) => new
{
    Url = $"{Origin(ctx)}/support/visits/{v.TrackingCode}/chat",
    Unread = v.Chat.Count,
    LastSender = v.Chat.LastOrDefault()?.Sender,
    LastAt = v.Chat.LastOrDefault()?.At.ToString("o"),
};

// ------------------------------------------------------------------ the agent's side
var agent = app.MapGroup("api/v1/field-agent");

agent.MapPost("redeem", (Redeem r, HttpContext ctx) =>
{
    var v = Find(v => v.Code == r.Code && v.Token is null);
    if (v is null) return Detail(404, "That code is not valid.");
    v.Token = Fresh();
    v.Machine = r.MachineName;
    v.ExpiresAt = DateTime.UtcNow.AddHours(4);
    return Results.Ok(new
    {
        SessionToken = v.Token,
        v.TrackingCode,
        VisitTitle = v.Title,
        SiteName = v.Site,
        ExpiresAt = v.ExpiresAt.ToString("o"),
        Tailscale = new { LoginServer = Origin(ctx), AuthKey = "tskey-auth-" + Fresh() },
        Chat = new { Url = $"{Origin(ctx)}/support/visits/{v.TrackingCode}/chat" },
    });
});

agent.MapPost("heartbeat", (Beat beat, HttpContext ctx) =>
{
    if (Session(ctx) is not { } v) return Detail(401, "Not signed in.");
    v.Heartbeats++;
    v.LastBeat = DateTime.UtcNow;
    v.Sharing = beat.Sharing;
    v.Internet = beat.Internet;
    return Results.Ok(new { v.Remote });
});

agent.MapPost("remote", (RemoteAnswer a, HttpContext ctx) =>
{
    if (Session(ctx) is not { } v) return Detail(401, "Not signed in.");
    Remote? answer = a.Action switch
    {
        "allow" => v.Remote with { State = a.Mode == "control" ? "controlling" : "watching", Mode = a.Mode },
        "deny" or "stop" => v.Remote with { State = "off" },
        _ => null,
    };
    if (answer is null) return Detail(400, $"Unknown action {a.Action}.");
    v.Remote = answer;
    return Results.Ok(answer);
});

agent.MapGet("chat", (HttpContext ctx) =>
    Session(ctx) is { } v ? Results.Ok(Chat(v, ctx)) : Detail(401, "Not signed in."));

agent.MapPost("screen", (Screen s, HttpContext ctx) =>
{
    if (Session(ctx) is not { } v) return Detail(401, "Not signed in.");
    v.Screen = s;
    return Results.Ok(new { });
});

agent.MapPost("console", (ConsoleAsk c, HttpContext ctx) =>
{
    if (Session(ctx) is not { } v) return Detail(401, "Not signed in.");
    v.ConsoleSocket?.Abort();
    v.ConsoleSocket = null;
    v.ConsoleToken = c.Action == "start" ? Fresh() : null;
    return Results.Ok(new { Url = $"{Origin(ctx)}/support/visits/{v.TrackingCode}/console", Token = v.ConsoleToken });
});

agent.MapPost("disconnect", (HttpContext ctx) =>
{
    if (Session(ctx) is not { } v) return Detail(401, "Not signed in.");
    v.Revoked = true;
    return Results.Ok(new { });
});

// What the agent sends is kept as the console transcript; what support types goes down.
app.Map("api/v1/console/ws/engineer", async (HttpContext ctx) =>
{
    var v = Find(v => v.ConsoleToken is not null && v.ConsoleToken == Bearer(ctx));
    if (v is null || !ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 401; return; }
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    v.ConsoleSocket = socket;
    var buffer = new byte[4096];
    try
    {
        while (true)
        {
            var r = await socket.ReceiveAsync(buffer, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) break;
            lock (v) v.Transcript.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
        }
    }
    catch (Exception) { /* the agent went away */ }
});

// ------------------------------------------------------------------ the support side
app.MapPost("support/visits", (NewVisit n) =>
{
    var v = new Visit
    {
        Code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(),
        TrackingCode = "V-" + Fresh()[..8].ToUpperInvariant(),
        Title = n.VisitTitle ?? "",
        Site = n.SiteName ?? "",
    };
    lock (visits) visits.Add(v);
    return Results.Ok(new { v.Code, v.TrackingCode });
});

app.MapGet("support/visits/{tc}", (string tc, HttpContext ctx) => Find(v => v.TrackingCode == tc) is { } v
    ? Results.Ok(new
    {
        v.Machine,
        Connected = v.Token is not null && !v.Revoked,
        v.Heartbeats,
        v.LastBeat,
        v.Sharing,
        v.Internet,
        v.Remote,
        v.Screen,
        ConsoleOpen = v.ConsoleSocket is { State: WebSocketState.Open },
        Console = v.Transcript.ToString(),
        Chat = Chat(v, ctx),
    })
    : Detail(404, "No such visit."));

app.MapPost("support/visits/{tc}/remote", (string tc, Ask a) =>
{
    if (Find(v => v.TrackingCode == tc) is not { } v) return Detail(404, "No such visit.");
    v.Remote = new Remote("team_asked", a.Who, null);
    return Results.Ok(v.Remote);
});

app.MapPost("support/visits/{tc}/chat", (string tc, ChatMessage m) =>
{
    if (Find(v => v.TrackingCode == tc) is not { } v) return Detail(404, "No such visit.");
    v.Chat.Add(m with { At = DateTime.UtcNow });
    return Results.Ok(new { });
});

app.MapPost("support/visits/{tc}/console", async (string tc, ConsoleText t) =>
{
    if (Find(v => v.TrackingCode == tc) is not { ConsoleSocket: { } socket }) return Detail(409, "No console is open.");
    await socket.SendAsync(Encoding.UTF8.GetBytes(t.Text), WebSocketMessageType.Text, true, default);
    return Results.Ok(new { });
});

app.Run();

record Redeem(string Code, string? MachineName, string? AgentVersion);
record Beat(string? MachineName, string? AgentVersion, JsonElement? Internet, List<string>? Sharing);
record RemoteAnswer(string Action, string? Mode);
record Remote(string State, string? Who, string? Mode);
record Screen(string? Host, int Port, string? Password, string? Error);
record ConsoleAsk(string Action, string? PortName, int? Baud);
record NewVisit(string? VisitTitle, string? SiteName);
record Ask(string? Who);
record ChatMessage(string Sender, string Text, DateTime At);
record ConsoleText(string Text);

class Visit
{
    public string Code = "", TrackingCode = "", Title = "", Site = "";
    public string? Token, Machine, ConsoleToken;
    public DateTime ExpiresAt;
    public bool Revoked;
    public int Heartbeats;
    public DateTime? LastBeat;
    public List<string>? Sharing;
    public JsonElement? Internet;
    public Remote Remote = new("off", null, null);
    public Screen? Screen;
    public WebSocket? ConsoleSocket;
    public StringBuilder Transcript = new();
    public List<ChatMessage> Chat = new();
}
