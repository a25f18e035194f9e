/*
 * Reads and clears the UpgradeInProgress marker that the detached updater script writes under the
 * agent's HKLM key as "<UTC ISO time>|selfupdate", and records the agent version of each run under
 * the same key. Registry errors (as on a machine without a registry) are logged and startup goes on.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Startup and connect hooks around a self-update: wait while an update is being swapped in,
    /// note a version change, and clear the marker once the agent is connected again.
    /// </summary>
    public static class UpgradeMarker
    {
        private const string RegistryKeyPath = @"SOFTWARE\TORRANOR TECHNOLOGIES\TORRANOR RMM Agent";
        private const string MarkerValueName = "UpgradeInProgress";
        private const string LastVersionValueName = "LastRunVersion";

        /// <summary>
        /// A marker older than this is left by an updater that did not finish, and no longer holds
        /// startup back.
        /// </summary>
        internal static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Waits while a fresh marker stands; returns once it is stale, gone or unreadable.
        /// </summary>
        public static async Task WaitForClearanceAsync(ILogger logger, CancellationToken token)
        {
            var logged = false;
            while (!token.IsCancellationRequested)
            {
                var marker = ReadValue(logger, MarkerValueName);
                if (!IsFresh(marker, DateTime.UtcNow)) return;
                if (!logged)
                {
                    logger.LogInformation("Self-update in progress ({Marker}); waiting for clearance", marker);
                    logged = true;
                }
                await Task.Delay(PollInterval, token);
            }
        }

        /// <summary>
        /// Logs when the running version differs from the one recorded last run, then records it.
        /// </summary>
        public static void DetectVersionChange(ILogger logger)
        {
            var running = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
            var recorded = ReadValue(logger, LastVersionValueName);
            if (!HasVersionChanged(recorded, running)) return;
            if (!string.IsNullOrEmpty(recorded))
                logger.LogInformation("Agent version changed from {Previous} to {Current}", recorded, running);
            WriteValue(logger, LastVersionValueName, running);
        }

        /// <summary>Clears the marker once the agent is connected again.</summary>
        public static void OnHealthyConnect(ILogger logger)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: true);
                key?.DeleteValue(MarkerValueName, throwOnMissingValue: false);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to clear the upgrade marker (non-fatal)");
            }
        }

        /// <summary>
        /// True when the marker's time parses and lies less than StaleAfter before now.
        /// </summary>
        internal static bool IsFresh(string? marker, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(marker)) return false;
            var stamp = marker.Split('|')[0];
            return DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var written)
                && nowUtc - written < StaleAfter;
        }

        /// <summary>True when no version was recorded yet or it differs from the running one.</summary>
        internal static bool HasVersionChanged(string? recorded, string running)
            => !string.Equals(recorded, running, StringComparison.OrdinalIgnoreCase);

        private static string? ReadValue(ILogger logger, string name)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
                return key?.GetValue(name)?.ToString();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to read {Name} from the registry (non-fatal)", name);
                return null;
            }
        }

        private static void WriteValue(ILogger logger, string name, string value)
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
                key.SetValue(name, value);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to write {Name} to the registry (non-fatal)", name);
            }
        }
    }
}
