/*
 * Holds the agent's WebSocket connection to the portal. ConnectAsync gets the device id from
 * RegisterDeviceAsync and the token from GetAuthTokenAsync, maps ServerUrl to a ws(s) URL on the
 * /ws path with the device id in the query, and sends the token as a Bearer header when there is
 * one. Sends are serialised, since the monitoring loop and Worker's replies can overlap.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// ClientWebSocket wrapper with one socket at a time; a new connect replaces the old socket.
    /// </summary>
    public class WebSocketClient : IWebSocketClient
    {
        private readonly ILogger<WebSocketClient> _logger;
        private readonly IConfiguration _configuration;
        private readonly IDeviceRegistration _deviceRegistration;
        /// <summary>
        /// ClientWebSocket allows only one outstanding send at a time, so this one-slot semaphore
        /// queues the monitoring loop and other senders behind each other.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// Null before the first connect and after any disconnect. ForceDisconnect swaps it out
        /// atomically, so callers read it once into a local.
        /// </summary>
        private ClientWebSocket? _socket;

        public WebSocketClient(ILogger<WebSocketClient> logger, IConfiguration configuration, IDeviceRegistration deviceRegistration)
        {
            _logger = logger;
            _configuration = configuration;
            _deviceRegistration = deviceRegistration;
        }

        /// <summary>
        /// Any state other than Open counts as disconnected, including CloseReceived after the
        /// server's close frame.
        /// </summary>
        public bool IsConnected => _socket?.State == WebSocketState.Open;
        public WebSocketCloseStatus? LastCloseStatus { get; private set; }
        public string? LastCloseDescription { get; private set; }

        public async Task ConnectAsync()
        {
            // The id and token are fetched before the old socket is touched, so a failure here
            // throws while any existing connection is still in place.
            var deviceId = await _deviceRegistration.RegisterDeviceAsync();
            var token = await _deviceRegistration.GetAuthTokenAsync();
            // An https base becomes wss and an http base becomes ws, while a ws or wss base passes
            // through. The trailing slash is trimmed so the appended /ws path is not doubled.
            var baseUrl = (_configuration["ServerUrl"] ?? "ws://localhost:3000")
                .Replace("https://", "wss://").Replace("http://", "ws://").TrimEnd('/');
            // The id is percent-encoded, so a space or an ampersand in it cannot break the query.
            var uri = new Uri($"{baseUrl}/ws?deviceId={Uri.EscapeDataString(deviceId)}");

            // The previous socket and its close reason are cleared before the new attempt. A
            // reason from an earlier drop is therefore gone even if this attempt fails.
            ForceDisconnect();
            LastCloseStatus = null;
            LastCloseDescription = null;
            var socket = new ClientWebSocket();
            if (!string.IsNullOrEmpty(token))
                socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            // The handshake gets 30 seconds. On failure or timeout the new socket is disposed and
            // the exception passes to the caller, leaving _socket null.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                await socket.ConnectAsync(uri, timeout.Token);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
            // Stored only after the handshake succeeds, so IsConnected never sees a half-made
            // socket.
            _socket = socket;
            _logger.LogDebug("WebSocket connected to {Uri}", uri);
        }

        public async Task<string?> ReceiveMessageAsync()
        {
            // A message longer than the 8192-byte buffer arrives in several reads that are joined
            // in the stream until EndOfMessage. For example, 20,000 bytes arrive as 8192 + 8192 +
            // 3616.
            var socket = _socket ?? throw new InvalidOperationException("Not connected");
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                // The server's close frame leaves the socket in CloseReceived, which IsConnected
                // reports as false. The status and description are kept for the caller to decide
                // what to do.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    LastCloseStatus = result.CloseStatus;
                    LastCloseDescription = result.CloseStatusDescription;
                    return null;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // Binary messages are not part of the protocol and are skipped.
                if (result.MessageType == WebSocketMessageType.Text)
                    return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                // After a skipped binary message the stream is reset and reading goes on, so the
                // caller only ever gets text.
                message.SetLength(0);
            }
        }

        public async Task SendMessageAsync(string message)
        {
            // The socket is read once, before waiting on the lock. A send started before a
            // reconnect still goes to the socket it captured.
            var socket = _socket ?? throw new InvalidOperationException("Not connected");
            await _sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void ForceDisconnect()
        {
            // Only the caller that takes the socket out disposes it, so concurrent calls cannot
            // dispose it twice. LastCloseStatus and LastCloseDescription are left as they are.
            var socket = Interlocked.Exchange(ref _socket, null);
            if (socket == null) return;
            try { socket.Abort(); } catch { }
            socket.Dispose();
        }

        public async Task DisconnectAsync()
        {
            var socket = _socket;
            // Only an open socket gets a close handshake. CloseAsync waits up to 5 seconds for the
            // server's reply before the catch logs and moves on.
            if (socket?.State == WebSocketState.Open)
            {
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Agent stopping", timeout.Token);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug("WebSocket close failed: " + ex.Message);
                }
            }
            // The socket is always dropped at the end, whether the close succeeded, failed or was
            // skipped.
            ForceDisconnect();
        }
    }
}
