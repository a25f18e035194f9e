/*
 * Gives the machine a lasting identity by finding an existing device ID, or registering with the
 * server when organization credentials exist, or generating a local ID as a last resort. Reads go
 * through two HKLM keys, the current key first and then the legacy key. Writes target only the
 * current key, and deletions sweep both. Secrets are kept as LocalMachine-scope DPAPI blobs under
 * the value name plus "Protected". Plaintext copies are migrated lazily on read by GetSecretValue
 * or swept at startup by EnsureRegistryHardened. A non-exportable CNG machine ECDSA key is created
 * on demand for public-key export, opened without creation for signing, and used during
 * registration to sign the new device UUID.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Holds no state of its own beyond the injected logger and configuration, so every call
    /// re-reads the registry and configuration rather than caching results.
    /// </summary>
    public class DeviceRegistration : IDeviceRegistration
    {
        private readonly ILogger<DeviceRegistration> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Every write in this class targets this key; reads fall back to the legacy key when a
        /// value is absent or empty here.
        /// </summary>
        private const string RegistryKeyPath = @"SOFTWARE\TORRANOR TECHNOLOGIES\TORRANOR RMM Agent";
        // Pre-rebrand installs wrote HKLM here; read back for device-identity continuity.
        private const string LegacyRegistryKeyPath = @"SOFTWARE\TORRANOR Systems\TORRANOR RMM Agent";
        private const string DeviceIdValueName = "DeviceId";
        /// <summary>
        /// Base name only: the encrypted form lives under "AuthTokenProtected", and a bare
        /// "AuthToken" value is the older plaintext layout.
        /// </summary>
        private const string AuthTokenValueName = "AuthToken";
        private const string CertificateSerialValueName = "CertificateSerial";
        /// <summary>
        /// Name of the persistent identity key in the Software KSP machine store; changing it means
        /// the existing key is no longer found, and the next public-key export creates a fresh
        /// identity.
        /// </summary>
        private const string DeviceKeyName = "TORRANOR-DeviceIdentity";

        public DeviceRegistration(ILogger<DeviceRegistration> logger, IConfiguration configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }

        /// <summary>
        /// Resolution order is stored ID, then server self-registration, then a locally generated
        /// ID. Once any ID is stored, including a local fallback, later calls return it without
        /// contacting the server until ForceReregisterAsync clears it. Example: with no credentials
        /// on machine "WS01", the result looks like "WS01-3f2a9c1e" and is saved for next time.
        /// </summary>
        public async Task<string> RegisterDeviceAsync()
        {
            try
            {
                // First, try to get existing device ID
                string deviceId = await GetDeviceIdAsync();
                // GetDeviceIdAsync returns null when the registry read fails, so a read error also
                // leads into registration instead of throwing.
                if (!string.IsNullOrEmpty(deviceId))
                {
                    _logger.LogInformation($"Using existing device ID: {deviceId}");
                    return deviceId;
                }

                // Try self-registration if installer deposited organization credentials.
                var (organizationId, registrationToken) = GetOrganizationCredentials();
                // Self-registration needs all three of organization ID, registration token and
                // server URL; if any is empty, the code goes straight to local ID generation.
                var serverUrl = _configuration["ServerUrl"];
                if (!string.IsNullOrEmpty(organizationId) &&
                    !string.IsNullOrEmpty(registrationToken) &&
                    !string.IsNullOrEmpty(serverUrl))
                {
                    // On success RegisterWithServerAsync has already persisted the auth token and
                    // certificate serial, so only the device ID is left to save here.
                    deviceId = await RegisterWithServerAsync(organizationId, registrationToken, serverUrl);
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        await SaveDeviceIdAsync(deviceId);
                        _logger.LogInformation($"Self-registered with server, device ID: {deviceId}");
                        return deviceId;
                    }

                    // Falls through to the local path below; the server-side failure details were
                    // already logged inside RegisterWithServerAsync.
                    _logger.LogWarning("Server self-registration failed, falling back to local device ID");
                }

                // The generated ID is never reported to the server here; it only becomes the
                // stored identity returned by later calls.
                deviceId = GenerateDeviceId();
                await SaveDeviceIdAsync(deviceId);
                _logger.LogInformation($"Generated new device ID: {deviceId}");
                return deviceId;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to register device");
                // Rethrows after logging, so callers see the failure; most inner steps already
                // convert their own errors into null or warnings.
                throw;
            }
        }

        /// <summary>
        /// Probes the current key, then the legacy key, then the "DeviceId" configuration entry;
        /// empty registry values are skipped rather than returned. No awaited work occurs, so the
        /// task completes synchronously.
        /// </summary>
        public async Task<string> GetDeviceIdAsync()
        {
            try
            {
                // Check Registry first (primary location for service). Rebrand
                // read-fall-through: a pre-rebrand install wrote HKLM\...\TORRANOR Systems.
                foreach (var keyPath in new[] { RegistryKeyPath, LegacyRegistryKeyPath })
                {
                    using var key = Registry.LocalMachine.OpenSubKey(keyPath);
                    // The type pattern accepts only string data, so a DeviceId stored with a
                    // non-string registry type is treated as absent.
                    if (key?.GetValue(DeviceIdValueName) is string deviceId && !string.IsNullOrEmpty(deviceId))
                    {
                        return deviceId;
                    }
                }

                // Fallback to appsettings
                return _configuration[DeviceIdValueName];
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get device ID");
                // Null here is indistinguishable from "no ID yet", which makes RegisterDeviceAsync
                // attempt a fresh registration.
                return null;
            }
        }

        /// <summary>
        /// Failures are swallowed, so the caller keeps an ID that may not survive a restart; the
        /// next start would then register or generate again.
        /// </summary>
        public async Task SaveDeviceIdAsync(string deviceId)
        {
            try
            {
                // Save to Registry (recommended for services). Write the rebranded key
                // only — leave the legacy key's other values intact.
                using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
                key.SetValue(DeviceIdValueName, deviceId);
                _logger.LogInformation($"Saved device ID to registry: {deviceId}");
            }
            catch (Exception ex)
            {
                // Don't fail if we can't save to registry
                _logger.LogWarning(ex, "Failed to save device ID to registry (non-fatal)");
            }
        }

        /// <summary>
        /// Each field falls back to configuration on its own, so the organization ID can come from
        /// the registry while the token comes from configuration. Reading the token through
        /// GetSecretValue can also trigger its plaintext-to-DPAPI migration write.
        /// </summary>
        private (string OrganizationId, string RegistrationToken) GetOrganizationCredentials()
        {
            var organizationId = GetRegistryValue("OrganizationId")
                               ?? _configuration["OrganizationId"];
            var registrationToken = GetSecretValue("RegistrationToken")
                                  ?? _configuration["RegistrationToken"];
            return (organizationId, registrationToken);
        }

        /// <summary>
        /// Auth token is stored at rest in HKLM as a DPAPI blob (<c>LocalMachine</c>
        /// scope), base64-encoded under <c>AuthTokenProtected</c>.
        /// Legacy plaintext-under-<c>AuthToken</c> values are still accepted on
        /// read and migrated to the protected layout.
        /// </summary>
        public Task<string> GetAuthTokenAsync()
            => Task.FromResult(GetSecretValue(AuthTokenValueName));

        /// <summary>
        /// Only writes the protected value. A plaintext AuthToken left in either key is not removed
        /// here, but reads still prefer the protected value whenever it decrypts.
        /// </summary>
        public Task SaveAuthTokenAsync(string authToken)
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
                SetSecretValue(key, AuthTokenValueName, authToken);
                _logger.LogInformation("Persisted rotated access token (DPAPI)");
            }
            catch (Exception ex)
            {
                // Non-fatal: the live in-memory token still works for this session.
                _logger.LogWarning(ex, "Failed to persist rotated access token (will retry on next rotation)");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Startup hardening + migration for the device credential, all non-fatal:
        /// (1) grant only LocalSystem + Administrators on the HKLM credential keys
        ///     (<c>TORRANOR TECHNOLOGIES</c> and the legacy <c>TORRANOR Systems</c> key);
        /// (2) lift any plaintext values (AuthToken/RegistrationToken) to the
        ///     <c>LocalMachine</c>-DPAPI layout.
        /// </summary>
        public void EnsureRegistryHardened()
        {
            // Two independent passes: first the DACL replacement on each existing key, then secret
            // migration. A failure in one key or one value does not stop the others.
            var hardened = new System.Collections.Generic.List<string>();
            var failed = new System.Collections.Generic.List<string>();
            foreach (var keyPath in new[] { RegistryKeyPath, LegacyRegistryKeyPath })
            {
                try
                {
                    // Missing keys are skipped rather than created. Opening writable with
                    // ChangePermissions (needed by SetAccessControl) and changing the ACL need
                    // administrative or LocalSystem rights, otherwise the catch records the key as
                    // failed.
                    using var key = Registry.LocalMachine.OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree,
                        RegistryRights.ReadKey | RegistryRights.WriteKey | RegistryRights.ChangePermissions);
                    if (key is null)
                    {
                        continue;
                    }

                    // A fresh RegistrySecurity replaces the whole DACL, so any access previously
                    // granted to other principals is dropped once SetAccessControl runs.
                    var security = new RegistrySecurity();
                    // Strip inherited ACEs so only the principals below retain access.
                    security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    // ContainerInherit makes both grants flow to subkeys; AddAccessRule below
                    // appends the second principal rather than replacing the first.
                    security.SetAccessRule(new RegistryAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    security.AddAccessRule(new RegistryAccessRule(
                        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                        RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                    // Only after this call succeeds is the key counted as hardened.
                    key.SetAccessControl(security);
                    hardened.Add(keyPath);
                }
                catch (Exception ex)
                {
                    // Hardening is defence-in-depth; never fail startup over it.
                    failed.Add(keyPath);
                    _logger.LogWarning(ex, "Failed to harden registry ACL on {KeyPath} (non-fatal)", keyPath);
                }
            }
            // Collects migrated names only for the telemetry payload sent when hardening fails.
            var migrated = new System.Collections.Generic.List<string>();
            foreach (var valueName in SecretValueNames)
            {
                try
                {
                    // GetRegistryValue() probes both the rebranded and the legacy HKLM key.
                    var raw = GetRegistryValue(valueName);
                    if (string.IsNullOrEmpty(raw)) continue;
                    // Encrypt-then-delete order matters: if SetSecretValue throws, the plaintext
                    // is still there and the next start retries, whereas deleting first could lose
                    // the secret.
                    using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
                    SetSecretValue(key, valueName, raw);
                    DeleteSecretValue(valueName);
                    migrated.Add(valueName);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to DPAPI-migrate {Name} (non-fatal)", valueName);
                }
            }

            // Report the ACL pass as a telemetry event when any key could not be hardened.
            if (failed.Count > 0)
                AgentTelemetry.Enqueue("registry_acl", new { hardened, failed, secretsMigrated = migrated });
        }

        /// <summary>
        /// Read the encrypted twin first (<c>Protected</c> suffix); fall back
        /// to the legacy plaintext value so a pre-DPAPI deployment still works.
        /// On successful legacy read, lazy-migrate: rewrite the value encrypted
        /// and delete the plaintext copy.
        /// </summary>
        private string GetSecretValue(string valueName)
        {
            // Example: for "RegistrationToken" this first reads "RegistrationTokenProtected" from
            // either key.
            var protectedEncoded = GetRegistryValue(valueName + "Protected");
            if (!string.IsNullOrEmpty(protectedEncoded))
            {
                var decrypted = UnprotectSecret(protectedEncoded);
                // Null comes only from a failed decode or decrypt, such as a blob written on
                // another machine; an empty decrypted string is still returned as is.
                if (decrypted is not null) return decrypted;
                _logger.LogWarning("{Name}Protected present but undecryptable — trying plaintext fallback", valueName);
            }

            // Both tries failing yields null, which callers treat as "no secret".
            var legacy = GetRegistryValue(valueName);
            if (string.IsNullOrEmpty(legacy)) return null;

            // Lazy migration: writes the encrypted copy to the current key and then removes the
            // plaintext from both keys. Any failure keeps the plaintext for a later attempt.
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
                SetSecretValue(key, valueName, legacy);
                DeleteSecretValue(valueName);
            }
            catch
            {
                /* non-fatal: in-memory value still works */
            }
            // Returns the plaintext read, even when the migration write failed.
            return legacy;
        }

        /// <summary>
        /// LocalMachine scope ties the blob to this machine rather than to a user account, and no
        /// extra entropy is used. Output is Base64 so it fits a string registry value.
        /// </summary>
        private static void SetSecretValue(RegistryKey key, string valueName, string plaintext)
        {
            var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.LocalMachine);
            key.SetValue(valueName + "Protected", Convert.ToBase64String(blob));
        }

        /// <summary>
        /// Removes the plaintext name from both keys and tolerates absent values. Other errors
        /// propagate to the callers, which catch them.
        /// </summary>
        private void DeleteSecretValue(string valueName)
        {
            foreach (var keyPath in new[] { RegistryKeyPath, LegacyRegistryKeyPath })
            {
                using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
                if (key is null) continue;
                key.DeleteValue(valueName, throwOnMissingValue: false);
            }
        }

        /// <summary>
        /// Covers both bad Base64 and DPAPI failures by returning null, so GetSecretValue can fall
        /// back to plaintext.
        /// </summary>
        private string UnprotectSecret(string encoded)
        {
            try
            {
                var bytes = Convert.FromBase64String(encoded);
                var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DPAPI unprotect failed");
                return null;
            }
        }

        /// <summary>
        /// Stored as plain text because the serial is not treated as secret; a write failure only
        /// logs.
        /// </summary>
        public Task SaveCertificateSerialAsync(string certificateSerial)
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
                key.SetValue(CertificateSerialValueName, certificateSerial);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to persist certificate serial (non-fatal)");
            }
            return Task.CompletedTask;
        }

        public Task<string> GetCertificateSerialAsync()
            => Task.FromResult(GetRegistryValue(CertificateSerialValueName));

        /// <summary>
        /// Whether the server has already enrolled this agent's key.
        /// Non-secret presence flag.
        /// </summary>
        public Task<bool> IsKeyEnrolledAsync()
            => Task.FromResult(GetRegistryValue("KeyEnrolled") == "1");

        /// <summary>
        /// The one-time recovery code the installer deposited under
        /// HKLM\RecoveryCode.
        /// </summary>
        public Task<string> GetRecoveryCodeAsync()
            => Task.FromResult(GetRegistryValue("RecoveryCode"));

        /// <summary>
        /// Remove the recovery code so it is not left at rest. A failed clear
        /// is non-fatal.
        /// </summary>
        public Task ClearRecoveryCodeAsync()
        {
            // Deletes from both keys so neither the current nor the legacy location keeps the
            // code; absent keys or values are ignored.
            try
            {
                foreach (var keyPath in new[] { RegistryKeyPath, LegacyRegistryKeyPath })
                {
                    using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
                    key?.DeleteValue("RecoveryCode", throwOnMissingValue: false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clear recovery code (non-fatal)");
            }
            return Task.CompletedTask;
        }

        /// <summary>Server confirmed enrollment — stop offering for the key.</summary>
        public Task MarkKeyEnrolledAsync()
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
                // IsKeyEnrolledAsync compares against exactly "1", so any other stored text reads
                // as not enrolled.
                key.SetValue("KeyEnrolled", "1");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to persist key-enrolled flag (will re-enroll next connect)");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The machine's persistent ECDSA P-256 identity key, held in the CNG
        /// Software KSP (machine key store, non-exportable). Created at first
        /// access when <paramref name="createIfMissing"/> is true; otherwise a
        /// missing key yields null instead of a replacement identity.
        /// </summary>
        private ECDsa OpenDeviceKey(bool createIfMissing)
        {
            // The existence check and open are wrapped so that an unreadable key is logged and
            // treated like a missing one.
            try
            {
                if (CngKey.Exists(DeviceKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
                {
                    // ECDsaCng keeps its own duplicate of the handle, so the opened key is disposed.
                    using var existing = CngKey.Open(DeviceKeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey);
                    return new ECDsaCng(existing);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to open existing device key");
            }

            // Returning null here lets signing fail without creating a replacement identity.
            if (!createIfMissing) return null;

            // Non-exportable machine key: the private half never leaves the provider, and only the
            // public key can be exported.
            var parameters = new CngKeyCreationParameters
            {
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                KeyCreationOptions = CngKeyCreationOptions.MachineKey,
                ExportPolicy = CngExportPolicies.None
            };
            parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(256), CngPropertyOptions.None));
            // Creation sits outside the try, so errors here reach the caller;
            // GetDevicePublicKeyAsync catches them.
            using var created = CngKey.Create(CngAlgorithm.ECDsaP256, DeviceKeyName, parameters);
            _logger.LogInformation("Generated new device identity keypair (CNG machine key, non-exportable)");
            return new ECDsaCng(created);
        }

        /// <summary>
        /// Creates the key on first use and returns Base64 of the DER SubjectPublicKeyInfo. The
        /// ECDsa wrapper is disposed after each call, while the persisted key remains in the store.
        /// </summary>
        public Task<string> GetDevicePublicKeyAsync()
        {
            try
            {
                using var ecdsa = OpenDeviceKey(createIfMissing: true);
                return Task.FromResult(Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
            }
            catch (Exception ex)
            {
                // Non-fatal: registration proceeds without a public key.
                _logger.LogWarning(ex, "Failed to export device public key (non-fatal)");
                return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Signs the UTF-8 bytes of the input with SHA-256 and returns the Base64 signature;
        /// ECDsa.SignData produces the fixed-length r||s form, 64 bytes for P-256. A null input
        /// throws inside the try and yields null.
        /// </summary>
        public Task<string> SignAsync(string data)
        {
            try
            {
                // OPEN-ONLY: if the key is missing, signing fails (returns null)
                // rather than minting a new key and signing with it.
                using var ecdsa = OpenDeviceKey(createIfMissing: false);
                if (ecdsa is null)
                {
                    return Task.FromResult<string>(null);
                }
                var bytes = Encoding.UTF8.GetBytes(data);
                var sig = ecdsa.SignData(bytes, HashAlgorithmName.SHA256);
                return Task.FromResult(Convert.ToBase64String(sig));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to sign with device key (non-fatal)");
                return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Applies the same three-part test as RegisterDeviceAsync; reading the token here may also
        /// perform its migration write.
        /// </summary>
        public bool HasOrganizationCredentials()
        {
            var (organizationId, registrationToken) = GetOrganizationCredentials();
            return !string.IsNullOrEmpty(organizationId) &&
                   !string.IsNullOrEmpty(registrationToken) &&
                   !string.IsNullOrEmpty(_configuration["ServerUrl"]);
        }

        /// <summary>
        /// Clears the device ID and both auth token forms from both keys, then runs the normal
        /// registration flow. The certificate serial, the KeyEnrolled flag and the CNG key are
        /// kept. A DeviceId supplied by configuration would still be returned by GetDeviceIdAsync.
        /// </summary>
        public async Task<string> ForceReregisterAsync()
        {
            _logger.LogWarning("Clearing rejected device identity and re-registering");

            try
            {
                foreach (var keyPath in new[] { RegistryKeyPath, LegacyRegistryKeyPath })
                {
                    using var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: true);
                    key?.DeleteValue(DeviceIdValueName, throwOnMissingValue: false);
                    key?.DeleteValue(AuthTokenValueName, throwOnMissingValue: false);
                    key?.DeleteValue(AuthTokenValueName + "Protected", throwOnMissingValue: false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clear cached device identity (continuing with re-registration)");
            }

            // With the stored ID gone, RegisterDeviceAsync goes on to self-registration or local
            // generation, and any exception from it reaches the caller.
            return await RegisterDeviceAsync();
        }

        /// <summary>
        /// Read a registry value from HKLM. Probes the rebranded key first, then the
        /// legacy install key; the caller owns all write/consume targeting, so a
        /// successful read here writes nothing.
        /// </summary>
        private string GetRegistryValue(string valueName)
        {
            // Returns the first non-empty string value, or null when neither key has it. A read
            // error also returns null, so callers cannot tell "missing" from "unreadable".
            try
            {
                foreach (var keyPath in new[] { RegistryKeyPath, LegacyRegistryKeyPath })
                {
                    using var key = Registry.LocalMachine.OpenSubKey(keyPath);
                    if (key?.GetValue(valueName) is string value && !string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read registry value {ValueName} (non-fatal)", valueName);
                return null;
            }
        }

        /// <summary>
        /// Returns the server-assigned device ID, or null on any HTTP, parse or network failure.
        /// Side effect: persists the auth token and certificate serial when the response contains
        /// them.
        /// </summary>
        private async Task<string> RegisterWithServerAsync(string organizationId, string registrationToken, string serverUrl)
        {
            try
            {
                // Convert WebSocket URL to HTTP(S) base
                var httpBase = serverUrl.Replace("wss://", "https://").Replace("ws://", "http://").TrimEnd('/');

                // Enrollment: mint (or read) the machine's persistent key pair and
                // self-attest possession with a signature over the presented UUID.
                var devicePublicKey = await GetDevicePublicKeyAsync();
                // A fresh UUID per attempt; signing it shows the server that the sender holds the
                // private key matching devicePublicKey.
                var newDeviceUuid = Guid.NewGuid().ToString();
                string registerSignature = null;
                // A signature is requested only when a public key was exported, and SignAsync can
                // still return null, so keyProof may be null in the request.
                if (!string.IsNullOrEmpty(devicePublicKey))
                {
                    registerSignature = await SignAsync(newDeviceUuid);
                }

                // Newtonsoft serializes these anonymous-type property names as written and
                // includes null members such as a missing devicePublicKey.
                var request = new
                {
                    organizationId,
                    deviceUuid = newDeviceUuid,
                    deviceName = System.Environment.MachineName,
                    hostname = System.Environment.MachineName,
                    ipAddress = GetLocalIpAddress(),
                    osVersion = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                    agentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
                    registrationToken,
                    devicePublicKey,
                    keyProof = registerSignature
                };

                // A new client per attempt with a 30-second timeout; a timeout surfaces as an
                // exception and ends in the catch below.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                var json = JsonConvert.SerializeObject(request);
                var response = await http.PostAsync($"{httpBase}/api/devices/register", new StringContent(json, Encoding.UTF8, "application/json"));

                // A non-success status returns null, so RegisterDeviceAsync falls back to a local
                // ID; the response body is logged for diagnosis.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Device self-registration failed: {Status} {Body}", (int)response.StatusCode, await response.Content.ReadAsStringAsync());
                    return null;
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                // A body that is not a JSON object throws here, before anything is saved, and the
                // catch returns null.
                var doc = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
                
                // Save auth token to registry for future use
                var authToken = doc["authToken"]?.ToString();
                // Saved before deviceId is read, so a response without deviceId still leaves a
                // persisted token even though the caller then generates a local ID.
                if (!string.IsNullOrEmpty(authToken))
                {
                    await SaveAuthTokenAsync(authToken);
                }
                
                // Save certificate serial to registry for future use
                var certificateSerial = doc["certificateSerial"]?.ToString();
                if (!string.IsNullOrEmpty(certificateSerial))
                {
                    await SaveCertificateSerialAsync(certificateSerial);
                }

                // A missing or null deviceId yields null, which the caller treats as a
                // registration failure.
                return doc["deviceId"]?.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Device self-registration request failed");
                return null;
            }
        }

        /// <summary>
        /// Returns the first non-loopback IPv4 address resolved for the host name; IPv6-only hosts
        /// and DNS errors both give "unknown".
        /// </summary>
        internal static string GetLocalIpAddress()
        {
            try
            {
                var host = Dns.GetHostName();
                return Dns.GetHostAddresses(host)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    ?.ToString() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Produces machine name plus eight random hex characters, so two calls on the same machine
        /// give different IDs; nothing hardware-derived is used.
        /// </summary>
        private string GenerateDeviceId()
        {
            // Generate a unique device ID based on machine characteristics
            var machineName = Environment.MachineName;
            // The default GUID string format begins with eight hex digits before the first hyphen,
            // so this slice always has eight characters.
            var randomSuffix = Guid.NewGuid().ToString()[..8];
            return $"{machineName}-{randomSuffix}";
        }

        // Legacy plaintext registry value names that predate the encrypted-at-rest layout.
        // GetSecretValue migrates plaintext -> DPAPI blob on read, and
        // EnsureRegistryHardened sweeps any plaintext that survived.
        private static readonly string[] SecretValueNames = { AuthTokenValueName, "RegistrationToken" };
    }
}
