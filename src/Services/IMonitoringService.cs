/*
 * What the agent reports about this machine over the WebSocket connection.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Sends the machine's identity once per connection and metrics at an interval.
    /// </summary>
    public interface IMonitoringService
    {
        /// <summary>Sends one system_info message with this machine's identity and specs.</summary>
        Task SendSystemInfoAsync();
        /// <summary>Sends metrics while connected until the token is cancelled.</summary>
        Task StartMonitoringAsync(CancellationToken cancellationToken);
    }
}
