/*
 * The device identity and credential store that Worker, AgentTelemetry, UpdateService and the
 * WebSocket client depend on; DeviceRegistration is the registry-backed implementation.
 */
using System.Threading.Tasks;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Device id, auth token, recovery code and device key operations used by the agent's jobs.
    /// </summary>
    public interface IDeviceRegistration
    {
        /// <summary>Returns the stored device id, or registers (or generates) one.</summary>
        Task<string> RegisterDeviceAsync();
        Task<string> GetDeviceIdAsync();
        Task<string> GetAuthTokenAsync();
        Task SaveAuthTokenAsync(string authToken);
        void EnsureRegistryHardened();
        bool HasOrganizationCredentials();
        /// <summary>Clears the rejected identity and registers again.</summary>
        Task<string> ForceReregisterAsync();
        Task<string> GetRecoveryCodeAsync();
        Task ClearRecoveryCodeAsync();
        Task<bool> IsKeyEnrolledAsync();
        Task MarkKeyEnrolledAsync();
        Task<string> GetDevicePublicKeyAsync();
        /// <summary>Signs the text with the device key; null when no key can be opened.</summary>
        Task<string> SignAsync(string data);
    }
}
