/*
 * Handles the portal messages that Worker does not handle itself.
 */
using System.Threading.Tasks;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Takes a raw portal message, JSON or not, and acts on the types the agent supports.
    /// </summary>
    public interface IManagementService
    {
        Task ProcessCommandAsync(string message);
    }
}
