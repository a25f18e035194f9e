/*
 * Test doubles for the agent's interfaces and a loopback Kestrel host for the HTTP and WebSocket
 * tests.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using TORRANOR.RMM.Agent.Services;

namespace TORRANOR.RMM.Agent.Tests
{
    /// <summary>
    /// In-memory registration double whose Calls queue logs "register", "token:&lt;value&gt;" and
    /// "reregister" in call order, so tests can assert the exact sequence; ForceReregisterAsync
    /// returns "dev-2" but leaves DeviceId unchanged.
    /// </summary>
    internal sealed class FakeRegistration : IDeviceRegistration
    {
        public string? Token = "tok";
        public string DeviceId = "dev-1";
        public string? RecoveryCode, PublicKey;
        public readonly ConcurrentQueue<string> Calls = new();
        public Task<string> RegisterDeviceAsync() { Calls.Enqueue("register"); return Task.FromResult(DeviceId); }
        public Task<string> GetDeviceIdAsync() => Task.FromResult(DeviceId);
        /// <summary>
        /// Setting Token to null makes this hand back null despite the non-nullable return type,
        /// since the null-forgiving operator only silences the warning.
        /// </summary>
        public Task<string> GetAuthTokenAsync() => Task.FromResult(Token!);
        public Task SaveAuthTokenAsync(string authToken) { Calls.Enqueue("token:" + authToken); return Task.CompletedTask; }
        public void EnsureRegistryHardened() { }
        public bool HasOrganizationCredentials() => true;
        public Task<string> ForceReregisterAsync() { Calls.Enqueue("reregister"); return Task.FromResult("dev-2"); }
        public Task<string> GetRecoveryCodeAsync() => Task.FromResult(RecoveryCode!);
        /// <summary>
        /// Later GetRecoveryCodeAsync calls return null after this.
        /// </summary>
        public Task ClearRecoveryCodeAsync() { RecoveryCode = null; return Task.CompletedTask; }
        public Task<bool> IsKeyEnrolledAsync() => Task.FromResult(true);
        public Task MarkKeyEnrolledAsync() => Task.CompletedTask;
        public Task<string> GetDevicePublicKeyAsync() => Task.FromResult(PublicKey!);
        /// <summary>
        /// Echoes the input behind a fixed prefix so tests can check the exact payload, e.g. "abc"
        /// becomes "sig:abc".
        /// </summary>
        public Task<string> SignAsync(string data) => Task.FromResult("sig:" + data);
    }

    /// <summary>Hands out queued messages, then a close; records what is sent.</summary>
    internal sealed class FakeSocket : IWebSocketClient
    {
        public bool Connected;
        public readonly ConcurrentQueue<string?> Inbox = new();
        public readonly ConcurrentQueue<string> Sent = new();
        /// <summary>
        /// Completes the first time a receive finds the inbox empty, letting a test await that
        /// every queued message was consumed.
        /// </summary>
        public readonly TaskCompletionSource Drained = new();
        /// <summary>
        /// Receives issued after the inbox empties wait on this until DisconnectAsync completes it
        /// with null; from then on every receive returns null at once.
        /// </summary>
        private readonly TaskCompletionSource<string?> Closed = new();
        public bool IsConnected => Connected;
        public WebSocketCloseStatus? LastCloseStatus { get; set; }
        public string? LastCloseDescription { get; set; }
        public Task ConnectAsync() { Connected = true; return Task.CompletedTask; }
        public async Task<string?> ReceiveMessageAsync()
        {
            // An enqueued null is handed back as is, so a test can deliver a null before the queue
            // runs dry.
            if (Inbox.TryDequeue(out var m)) return m;
            Drained.TrySetResult();
            return await Closed.Task;
        }
        public Task SendMessageAsync(string message) { Sent.Enqueue(message); return Task.CompletedTask; }
        /// <summary>
        /// Only clears the flag and leaves Closed pending, so a receive already waiting stays
        /// blocked.
        /// </summary>
        public void ForceDisconnect() => Connected = false;
        /// <summary>
        /// TrySetResult keeps a second disconnect from throwing.
        /// </summary>
        public Task DisconnectAsync() { Connected = false; Closed.TrySetResult(null); return Task.CompletedTask; }
    }

    internal static class LoopbackHost
    {
        /// <summary>Starts a Kestrel app on a free loopback port; returns it and its http base URL.</summary>
        public static async Task<(WebApplication App, string Url)> StartAsync(Action<WebApplication> map)
        {
            var builder = WebApplication.CreateSlimBuilder();
            // Port 0 lets the OS choose a free port.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var app = builder.Build();
            // Registered before the caller's mappings so their endpoints can accept WebSocket
            // upgrades.
            app.UseWebSockets();
            map(app);
            await app.StartAsync();
            // Urls carries the real port only after StartAsync has bound it; the caller owns the
            // returned app and must stop it.
            return (app, app.Urls.First());
        }

        /// <summary>
        /// Builds configuration from key/value pairs, accepting null values; e.g. Config(("A",
        /// "1")) yields config["A"] == "1".
        /// </summary>
        public static IConfiguration Config(params (string Key, string? Value)[] values)
            => new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value))).Build();
    }
}
