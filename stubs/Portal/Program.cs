/*
 * STAND-IN for the agent's outside portal, written from the agent's own calls; it listens on
 * 127.0.0.1 only and keeps everything in memory. It registers devices against its own organization
 * id and registration token, holds one WebSocket per device on /ws?deviceId=..., logs what agents
 * send, pushes hand-made messages to them, stores findings and update reports, and offers the
 * newest BelnoVio.{version}.zip from its updates folder.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var config = app.Configuration;
var log = app.Logger;

var devices = new ConcurrentDictionary<string, Device>();
var findings = new ConcurrentQueue<JsonNode?>();
var reports = new ConcurrentQueue<JsonNode?>();
var updatesDir = Path.GetFullPath(config["UpdatesFolder"] ?? "updates", app.Environment.ContentRootPath);
Directory.CreateDirectory(updatesDir);

string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
string? Bearer(HttpRequest r) =>
    r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h["Bearer ".Length..] : null;
Device? DeviceByToken(HttpRequest r) =>
    Bearer(r) is string t ? devices.Values.FirstOrDefault(d => d.Token == t) : null;

app.UseWebSockets();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(updatesDir),
    RequestPath = "/updates",
    ServeUnknownFileTypes = true,
});

app.MapPost("/api/devices/register", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    if ((string?)body?["organizationId"] != config["OrganizationId"] ||
        (string?)body?["registrationToken"] != config["RegistrationToken"])
        return Results.Json(new { error = "invalid organization or registration token" }, statusCode: 401);
    var id = (string?)body?["deviceUuid"] is { Length: > 0 } uuid ? uuid : Guid.NewGuid().ToString();
    var device = new Device(id, NewSecret(), body!.ToJsonString());
    devices[id] = device;
    log.LogInformation("Registered device {Id} ({Host})", id, (string?)body["hostname"]);
    return Results.Json(new { deviceId = id, authToken = device.Token, certificateSerial = NewSecret()[..16] });
});

app.Map("/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    var id = context.Request.Query["deviceId"].ToString();
    devices.TryGetValue(id, out var device);
    if (device != null && Bearer(context.Request) is string token && token != device.Token)
        return Results.Unauthorized();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    if (device == null)
    {
        log.LogWarning("Refused unknown device {Id}", id);
        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Device not registered", CancellationToken.None);
        return Results.Empty;
    }
    device.Socket = socket;
    log.LogInformation("Device {Id} connected", id);
    var buffer = new byte[8192];
    using var message = new MemoryStream();
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
            if (result.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            log.LogInformation("From {Id}: {Message}", id, Encoding.UTF8.GetString(message.ToArray()));
            message.SetLength(0);
        }
        if (socket.State == WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
    {
        log.LogInformation("Device {Id} dropped: {Reason}", id, ex.Message);
    }
    if (device.Socket == socket) device.Socket = null;
    log.LogInformation("Device {Id} disconnected", id);
    return Results.Empty;
});

app.MapPost("/api/devices/{id}/send", async (string id, HttpRequest request) =>
{
    if (!devices.TryGetValue(id, out var device) || device.Socket is not { State: WebSocketState.Open } socket)
        return Results.NotFound(new { error = "device not connected" });
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    // A pushed token rotation also changes the token this portal expects from the device.
    try
    {
        if (JsonNode.Parse(text) is JsonObject o && (string?)o["type"] == "token_rotated" && (string?)o["token"] is { Length: > 0 } t)
            device.Token = t;
    }
    catch (System.Text.Json.JsonException) { }
    await device.SendLock.WaitAsync();
    try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { device.SendLock.Release(); }
    return Results.Ok(new { sent = text.Length });
});

app.MapDelete("/api/devices/{id}", async (string id) =>
{
    if (!devices.TryRemove(id, out var device)) return Results.NotFound();
    if (device.Socket is { State: WebSocketState.Open } socket)
    {
        await device.SendLock.WaitAsync();
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "Device not registered", CancellationToken.None); }
        finally { device.SendLock.Release(); }
    }
    log.LogInformation("Deleted device {Id}", id);
    return Results.NoContent();
});

app.MapGet("/api/devices", () => devices.Values.Select(d => new { d.Id, connected = d.Socket?.State == WebSocketState.Open, registration = JsonNode.Parse(d.Registration) }));

async Task<IResult> Store(HttpRequest request, ConcurrentQueue<JsonNode?> store)
{
    if (DeviceByToken(request) is not Device device) return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(request.Body);
    store.Enqueue(new JsonObject
    {
        ["deviceId"] = device.Id,
        ["agentVersion"] = request.Headers["X-Agent-Version"].ToString(),
        ["receivedAt"] = DateTime.UtcNow.ToString("o"),
        ["body"] = body,
    });
    return Results.Ok();
}

app.MapPost("/api/agent/findings", (HttpRequest r) => Store(r, findings));
app.MapGet("/api/agent/findings", () => findings.ToArray());
app.MapPost("/api/agent/update/report", (HttpRequest r) => Store(r, reports));
app.MapGet("/api/agent/update/report", () => reports.ToArray());

app.MapGet("/api/agent/update", (HttpRequest request) =>
{
    if (DeviceByToken(request) is null) return Results.Unauthorized();
    var newest = Directory.GetFiles(updatesDir, "BelnoVio.*.zip")
        .Select(f => (File: f, Version: Version.TryParse(Path.GetFileName(f)["BelnoVio.".Length..^".zip".Length], out var v) ? v : null))
        .Where(p => p.Version != null)
        .MaxBy(p => p.Version);
    var running = Version.TryParse(request.Headers["X-Agent-Version"].ToString(), out var rv) ? rv : null;
    if (newest.File == null || (running != null && newest.Version <= running))
        return Results.Json(new { updateAvailable = false });
    using var stream = File.OpenRead(newest.File);
    return Results.Json(new
    {
        updateAvailable = true,
        version = newest.Version!.ToString(),
        url = "/updates/" + Path.GetFileName(newest.File),
        sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
        sizeBytes = new FileInfo(newest.File).Length,
    });
});

app.Run();

/// <summary>A registered device: its token, its registration body and its open socket.</summary>
class Device(string id, string token, string registration)
{
    public string Id { get; } = id;
    public string Token { get; set; } = token;
    public string Registration { get; } = registration;
    public WebSocket? Socket { get; set; }
    public SemaphoreSlim SendLock { get; } = new(1, 1);
}
