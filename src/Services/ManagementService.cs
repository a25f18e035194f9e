/*
 * Takes every portal message that Worker does not handle itself. A system_info request is answered
 * through the monitoring service; any other type, and text that is not JSON, is logged as
 * unsupported without throwing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Dispatches management messages by their "type" field.
    /// </summary>
    public class ManagementService : IManagementService
    {
        private readonly ILogger<ManagementService> _logger;
        private readonly IMonitoringService _monitoringService;

        public ManagementService(ILogger<ManagementService> logger, IMonitoringService monitoringService)
        {
            _logger = logger;
            _monitoringService = monitoringService;
        }

        public async Task ProcessCommandAsync(string message)
        {
            string? type = null;
            try { type = JObject.Parse(message)["type"]?.ToString(); } catch { }

            if (type == "system_info")
            {
                await _monitoringService.SendSystemInfoAsync();
                return;
            }
            _logger.LogWarning("Unsupported message ignored: {Message}", type ?? message);
        }
    }
}
