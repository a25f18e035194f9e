/*
 * The self-update cycle that Worker starts once; UpdateService implements it. Disposing stops the
 * hourly timer, which the host does on shutdown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Starts the agent's periodic update checks.
    /// </summary>
    public interface IUpdateService : IDisposable
    {
        /// <summary>Starts the hourly check cycle and returns once it is scheduled.</summary>
        Task CheckForUpdatesAsync(CancellationToken cancellationToken);
    }
}
