/*
 * Reports this machine over the WebSocket client: a system_info message with its identity and
 * specs (as the portal's device record holds them), and a metrics message every interval while
 * connected. A pass while disconnected is skipped, and a failed send only logs.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Builds system_info and metrics messages from the running machine and sends them.
    /// </summary>
    public class MonitoringService : IMonitoringService
    {
        private readonly ILogger<MonitoringService> _logger;
        private readonly IWebSocketClient _webSocketClient;
        /// <summary>
        /// Pause between metrics passes. The loop waits this long after each pass, whether it sent
        /// or skipped, so a slow send pushes later passes back rather than overlapping them.
        /// </summary>
        internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

        public MonitoringService(ILogger<MonitoringService> logger, IWebSocketClient webSocketClient)
        {
            _logger = logger;
            _webSocketClient = webSocketClient;
        }

        public async Task SendSystemInfoAsync()
        {
            // agentVersion falls back to "1.0.0" when the assembly carries no version.
            // totalMemoryBytes is the memory the GC saw as available at its last collection, which
            // can be lower than physical memory when a memory limit applies.
            var message = JsonConvert.SerializeObject(new
            {
                type = "system_info",
                deviceName = Environment.MachineName,
                hostname = Environment.MachineName,
                ipAddress = DeviceRegistration.GetLocalIpAddress(),
                osVersion = RuntimeInformation.OSDescription,
                osArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                agentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
                processorCount = Environment.ProcessorCount,
                totalMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            });
            // Unlike the metrics loop, a failed send here is not caught, so the exception reaches
            // the caller; ManagementService does not catch it either.
            await _webSocketClient.SendMessageAsync(message);
            _logger.LogInformation("Sent system info");
        }

        public async Task StartMonitoringAsync(CancellationToken cancellationToken)
        {
            // Cancellation before a pass is seen here; cancellation during the wait is seen by the
            // catch below.
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_webSocketClient.IsConnected)
                {
                    try
                    {
                        // Metrics are built only when connected, and a send failure logs just the
                        // message text, so the loop keeps running after a dropped connection.
                        await _webSocketClient.SendMessageAsync(BuildMetrics());
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("Failed to send metrics: " + ex.Message);
                    }
                }
                try
                {
                    // A cancelled token makes the delay throw at once. The break turns that into a
                    // normal return, so callers awaiting this method do not see a cancelled task.
                    await Task.Delay(Interval, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private static string BuildMetrics()
        {
            var memory = GC.GetGCMemoryInfo();
            // Only ready, fixed drives are kept, because TotalSize and AvailableFreeSpace throw
            // for a drive that is not ready, such as an empty removable one.
            var disks = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                .Select(d => new { name = d.Name, totalBytes = d.TotalSize, freeBytes = d.AvailableFreeSpace });
            return JsonConvert.SerializeObject(new
            {
                type = "metrics",
                timestamp = DateTime.UtcNow.ToString("o"),
                uptimeSeconds = Environment.TickCount64 / 1000,
                totalMemoryBytes = memory.TotalAvailableMemoryBytes,
                memoryLoadBytes = memory.MemoryLoadBytes,
                disks,
            });
        }
    }
}
