/*
 * Holds diagnostic findings in a bounded in-memory queue and uploads them one POST per finding
 * when FlushAsync is called, which Worker does after each successful connect. Enqueue drops the
 * oldest entries to keep at most 128. FlushAsync peeks at the head and dequeues only after a
 * success status. A failed or thrown request therefore leaves that finding and all later ones
 * queued. ApiBaseUrl picks the HTTP base address from configuration.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Agent → portal finding pipeline. The agent queues diagnostic findings and
    /// flushes them to POST /api/agent/findings on the next healthy connect,
    /// using the device token and the X-Agent-Version header.
    /// </summary>
    public static class AgentTelemetry
    {
        /// <summary>
        /// One static client serves every flush; a request taking over 30 seconds throws and ends
        /// the flush through the catch.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// A concurrent queue lets callers enqueue from other threads while a flush is running.
        /// </summary>
        private static readonly ConcurrentQueue<(string Kind, object Detail)> _queue = new();
        private const int MaxQueued = 128; // cap memory if the portal is unreachable

        /// <summary>Queues a finding for the next flush. Fire-and-forget; never throws.</summary>
        public static void Enqueue(string kind, object detail)
        {
            // At 128 entries one oldest entry is removed before the new one is added, so the queue
            // stays at the cap.
            try
            {
                // The lock keeps this from dropping the head while FlushAsync removes it.
                lock (_queue)
                {
                    while (_queue.Count >= MaxQueued) _queue.TryDequeue(out _);
                    _queue.Enqueue((kind, detail));
                }
            }
            catch { /* diagnostics must never break the caller */ }
        }

        public static int Pending => _queue.Count;

        /// <summary>
        /// Drains and uploads queued findings. Stops at the first failure so the
        /// remainder stays queued for the next healthy connect.
        /// </summary>
        public static async Task FlushAsync(IConfiguration configuration, IDeviceRegistration deviceRegistration, ILogger? logger)
        {
            // An empty queue returns before the token lookup, so no request is made.
            if (_queue.IsEmpty) return;
            try
            {
                var token = await deviceRegistration.GetAuthTokenAsync();
                // Without a token nothing is sent and every finding stays queued.
                if (string.IsNullOrEmpty(token)) return;
                var baseUrl = ApiBaseUrl(configuration);
                // The count is taken once, so findings queued during the flush wait for the next
                // one.
                var n = _queue.Count;
                for (var i = 0; i < n; i++)
                {
                    // Peeking rather than dequeuing keeps the finding queued until the server
                    // accepts it.
                    if (!_queue.TryPeek(out var item)) break;
                    // A fresh request is built on each pass because an HttpRequestMessage cannot
                    // be sent twice.
                    var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/agent/findings");
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    req.Headers.TryAddWithoutValidation("X-Agent-Version",
                        Assembly.GetExecutingAssembly().GetName().Version?.ToString());
                    req.Content = new StringContent(JsonConvert.SerializeObject(new
                    {
                        kind = item.Kind,
                        detail = item.Detail
                    }), Encoding.UTF8, "application/json");
                    var res = await Http.SendAsync(req);
                    // A non-success status ends the flush with this finding still at the head of
                    // the queue.
                    if (!res.IsSuccessStatusCode) return; // keep the rest for the next connect
                    // Only the sent finding is removed: if Enqueue dropped it at the cap meanwhile,
                    // the new head is still unsent and stays queued.
                    lock (_queue)
                    {
                        if (_queue.TryPeek(out var head) && head.Kind == item.Kind && ReferenceEquals(head.Detail, item.Detail))
                            _queue.TryDequeue(out _);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogDebug("Finding flush deferred: " + ex.Message);
            }
        }

        private static string ApiBaseUrl(IConfiguration configuration)
        {
            // HTTP base from UpdateUrl (minus a trailing /updates), else from ServerUrl.
            var upd = (configuration["UpdateUrl"] ?? string.Empty).TrimEnd('/')
                .Replace("wss://", "https://").Replace("ws://", "http://");
            if (upd.EndsWith("/updates", StringComparison.OrdinalIgnoreCase))
                return upd[..^"/updates".Length];
            // An UpdateUrl without the /updates suffix is used whole after the scheme mapping.
            if (upd.Length > 0) return upd;
            var server = configuration["ServerUrl"] ?? "http://localhost:3000";
            return server.Replace("wss://", "https://").Replace("ws://", "http://").TrimEnd('/');
        }
    }
}
