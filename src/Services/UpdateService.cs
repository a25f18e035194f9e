/*
 * Runs an hourly self-update cycle for the agent. Each cycle asks the server for an update offer
 * using the device's bearer token, downloads the offered zip through a client that refuses
 * redirects, and checks its SHA-256. It then extracts the zip into a locked scratch folder and
 * runs an Authenticode check through PowerShell. Finally it launches a detached PowerShell script
 * that stops the service, copies the new files in and starts the service again. Two registry
 * values under one HKLM key carry state across cycles and across the restart: LastUpdateAttempt
 * throttles retries, and PendingUpdateReport lets the next cycle report success or failure by
 * comparing the running version with the one that was scheduled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// Starting the cycle takes one call to CheckForUpdatesAsync; Dispose stops the timer that call
    /// creates.
    /// </summary>
    public class UpdateService : IUpdateService
    {
        private readonly ILogger<UpdateService> _logger;
        private readonly IConfiguration _configuration;
        private readonly HttpClient _httpClient;
        private readonly IDeviceRegistration _deviceRegistration;
        /// <summary>
        /// Kept in a field so Dispose can stop the hourly callbacks.
        /// </summary>
        private Timer? _updateTimer;

        /// <summary>
        /// Cohort update offer (`GET /api/agent/update`).
        /// </summary>
        private class UpdateOffer
        {
            /// <summary>
            /// Only an offer with this set to true goes any further; GetUpdateOfferAsync returns
            /// null for anything else.
            /// </summary>
            public bool UpdateAvailable { get; set; }
            public string? Version { get; set; }
            /// <summary>
            /// A server-relative path, not a full URL: IsSafeArtifactUrl vets it, and
            /// DownloadUpdateAsync appends it to ApiBaseUrl.
            /// </summary>
            public string? Url { get; set; }
            /// <summary>
            /// Hex digest that is trimmed and lowercased before comparison; when it is empty, the
            /// legacy companion .sha256 file is fetched instead.
            /// </summary>
            public string? Sha256 { get; set; }
            public long? SizeBytes { get; set; }
        }

        /// <summary>The offer from the last successful check; reused at install time.</summary>
        private UpdateOffer? _pendingOffer;

        /// <summary>Dedicated client for artifact downloads: no automatic redirect
        /// following, so a redirect can't bypass the artifact path validation.</summary>
        private static readonly HttpClient DownloadClient = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false }, disposeHandler: true)
        { Timeout = TimeSpan.FromMinutes(15) };

        /// <summary>
        /// Only stores the dependencies; nothing runs until CheckForUpdatesAsync creates the timer.
        /// </summary>
        public UpdateService(
            ILogger<UpdateService> logger,
            IConfiguration configuration,
            HttpClient httpClient,
            IDeviceRegistration deviceRegistration)
        {
            _logger = logger;
            _configuration = configuration;
            _httpClient = httpClient;
            _deviceRegistration = deviceRegistration;
        }

        /// <summary>
        /// Returns as soon as the timer exists, with nothing awaited. A due time of zero makes the
        /// first check fire right away on a thread-pool thread, and later checks follow every hour.
        /// </summary>
        public async Task CheckForUpdatesAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Check for updates every hour
                _updateTimer = new Timer(async _ =>
                {
                    // PerformUpdateCheck catches its own exceptions, so a failed cycle is logged
                    // there rather than escaping the timer callback.
                    await PerformUpdateCheck();
                }, null, TimeSpan.Zero, TimeSpan.FromHours(1));
            }
            catch (Exception ex)
            {
                // Only the timer construction is guarded here; errors during a check are handled
                // inside PerformUpdateCheck.
                _logger.LogError(ex, "Failed to start update service");
            }
        }

        // ---- Cohort/offer protocol helpers -------------------------------

        private const int MaxZipEntries = 64;
        /// <summary>
        /// These caps are checked against each entry's declared uncompressed Length in
        /// ExtractUpdatePackageSafely, before anything is written to disk.
        /// </summary>
        private const long MaxZipEntryBytes = 256L * 1024 * 1024;   // 256 MB
        private const long MaxZipTotalBytes = 512L * 1024 * 1024;   // 512 MB
        /// <summary>
        /// The detached updater script writes UpgradeInProgress under this same key;
        /// ReadRegistryValue and WriteRegistryValue use it for LastUpdateAttempt and
        /// PendingUpdateReport.
        /// </summary>
        private const string RegistryKeyPath = @"SOFTWARE\TORRANOR TECHNOLOGIES\TORRANOR RMM Agent";

        /// <summary>Base server URL for agent HTTP calls, derived from `UpdateUrl`
        /// (".../api/agent/updates" style path config), else from `ServerUrl`.</summary>
        private string ApiBaseUrl()
        {
            var updateUrl = (_configuration["UpdateUrl"] ?? string.Empty).TrimEnd('/');
            // WebSocket schemes are mapped to their HTTP equivalents so the same configured host
            // can serve the REST calls.
            var http = updateUrl.Replace("wss://", "https://").Replace("ws://", "http://");
            // Legacy installs pointed UpdateUrl at ".../api/agent/updates"; strip
            // back to the API root. Any other explicit base is used verbatim.
            if (http.EndsWith("/updates", StringComparison.OrdinalIgnoreCase))
                return http.Substring(0, http.Length - "/updates".Length);

            // Any non-empty UpdateUrl without the "/updates" suffix takes priority over ServerUrl.
            if (!string.IsNullOrEmpty(http)) return http;

            return (_configuration["ServerUrl"] ?? "http://localhost:3000")
                .Replace("wss://", "https://").Replace("ws://", "http://").TrimEnd('/');
        }

        /// <summary>
        /// Every agent API request carries the device bearer token plus the running assembly
        /// version in X-Agent-Version. Callers must supply a non-empty token, because both callers
        /// return early without one.
        /// </summary>
        private HttpRequestMessage NewAuthedRequest(HttpMethod method, string url, string token)
        {
            var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("X-Agent-Version", GetCurrentVersion());
            return req;
        }

        /// <summary>GET /api/agent/update — returns the server's cohort offer, or null
        /// when there's no token, no offer, or the check fails.</summary>
        private async Task<UpdateOffer?> GetUpdateOfferAsync()
        {
            // With no token there is no authenticated call to make, so the whole cycle ends
            // quietly after logging.
            var token = await _deviceRegistration.GetAuthTokenAsync();
            if (string.IsNullOrEmpty(token))
            {
                _logger.LogInformation("No device auth token on file; skipping cohort update check");
                return null;
            }

            var request = NewAuthedRequest(HttpMethod.Get, ApiBaseUrl() + "/api/agent/update", token);
            // Network exceptions are not caught here; they propagate up to PerformUpdateCheck's
            // catch, which ends that cycle.
            var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning($"Update check returned {(int)response.StatusCode}; staying on current version");
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            // A body of "null" or an empty body deserializes to null and is handled on the next
            // line; malformed JSON throws to the caller.
            var offer = JsonConvert.DeserializeObject<UpdateOffer>(json);
            if (offer == null || !offer.UpdateAvailable) return null;

            // The path is vetted before the offer is returned, so an offer with a bad Url never
            // reaches _pendingOffer.
            if (!IsSafeArtifactUrl(offer.Url))
            {
                _logger.LogError("Update offer carried an unexpected artifact path; refusing");
                return null;
            }
            return offer;
        }

        /// <summary>The offer's Url is a server path (e.g. "/updates/BelnoVio.X.zip").
        /// Only that shape is acceptable — no absolute URLs, no traversal.</summary>
        private static bool IsSafeArtifactUrl(string? url)
        {
            return !string.IsNullOrEmpty(url)
                && System.Text.RegularExpressions.Regex.IsMatch(url, @"^/updates/[A-Za-z0-9._-]+\.zip$")
                && !url.Contains("..");
        }

        /// <summary>POST /api/agent/update/report (best-effort; never throws).</summary>
        private async Task ReportUpdateEventAsync(string evt, string? toVersion, string? detail)
        {
            // Reporting failures are only logged, so a down server or missing token never changes
            // the outcome of the update itself.
            try
            {
                var token = await _deviceRegistration.GetAuthTokenAsync();
                if (string.IsNullOrEmpty(token)) return;

                var request = NewAuthedRequest(HttpMethod.Post, ApiBaseUrl() + "/api/agent/update/report", token);
                // The body carries event, version, fromVersion and detail; @event is needed
                // because event is a C# keyword. fromVersion is read at send time, so a report
                // flushed after a restart names the version that actually came up.
                request.Content = new StringContent(JsonConvert.SerializeObject(new
                {
                    @event = evt,
                    version = toVersion,
                    fromVersion = GetCurrentVersion(),
                    detail
                }), System.Text.Encoding.UTF8, "application/json");
                // The response status is not inspected; any HTTP reply counts as sent.
                await _httpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to report update event {Event}", evt);
            }
        }

        /// <summary>After the detached updater relaunches the service, the marker left
        /// in the registry tells us how the swap turned out: running the marker's
        /// version (or newer) → update_succeeded; otherwise update_failed.</summary>
        private async Task FlushPendingUpdateReportAsync()
        {
            // ReadRegistryValue returns null when the key or value is absent, so an agent with no
            // pending marker skips reporting entirely.
            var marker = ReadRegistryValue("PendingUpdateReport");
            if (string.IsNullOrEmpty(marker)) return;

            var running = GetCurrentVersion();
            bool ok = System.Version.TryParse(running, out var runningV)
                      && System.Version.TryParse(marker, out var markerV)
                      ? runningV >= markerV
                      : string.Equals(running, marker, StringComparison.OrdinalIgnoreCase);

            if (ok)
                await ReportUpdateEventAsync("update_succeeded", marker, null);
            else
                await ReportUpdateEventAsync("update_failed", marker, "marker pending but running " + running);

            // Writing an empty string deletes the value, so each marker is reported once, whatever
            // the outcome; a failed delete is swallowed and would repeat the report next cycle.
            WriteRegistryValue("PendingUpdateReport", string.Empty);
        }

        // ------------------------------------------------------------------

        private async Task PerformUpdateCheck()
        {
            // The order matters: flush last cycle's result, get the offer, gate on version and
            // throttle, download and hash-check, check signatures, write the marker, then schedule
            // the install. Any failure stops the cycle before the later steps.
            try
            {
                // Finish the report for an update we installed last cycle, if it survived.
                await FlushPendingUpdateReportAsync();

                // Read before anything else so the log line and the newer-version comparison use
                // the running assembly's version.
                var currentVersion = GetCurrentVersion();
                var offer = await GetUpdateOfferAsync();
                if (offer == null || !offer.UpdateAvailable) return;

                var latestVersion = offer.Version;
                // Only a strictly newer, well-formed version proceeds; an equal or older offer
                // ends the cycle without logging.
                if (!IsSafeVersion(latestVersion)
                    || !IsNewerVersion(latestVersion, currentVersion)) return;

                // Throttle repeated attempts: if the last attempt was < 1h ago, skip
                // so a persistent install failure doesn't crash-loop.
                var lastAttempt = ReadRegistryValue("LastUpdateAttempt");
                // LastUpdateAttempt is stored below in round-trip "o" format, so RoundtripKind
                // parses it back as UTC. Example: an attempt at 10:00 and a check at 10:40 give 40
                // minutes, which is under an hour, so the cycle skips. A missing or unparseable
                // value means no throttle.
                if (DateTime.TryParse(lastAttempt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastAttemptTime)
                    && (DateTime.UtcNow - lastAttemptTime) < TimeSpan.FromHours(1))
                {
                    _logger.LogInformation(
                        "Update {Version} available but last attempt was at {Time:u}; waiting for throttle window",
                        latestVersion, lastAttemptTime);
                    return;
                }

                _logger.LogInformation($"New version available: {latestVersion} (current: {currentVersion})");
                // Written before downloading, so a failed download, failed signature check or
                // failed install still starts the one-hour throttle window.
                WriteRegistryValue("LastUpdateAttempt", DateTime.UtcNow.ToString("o"));
                // Must be set before the next two calls: DownloadUpdateAsync(string) and
                // InstallUpdateAsync both read their offer from this field.
                _pendingOffer = offer;

                // Goes through the public overload, which picks up the _pendingOffer just stored.
                if (!await DownloadUpdateAsync(latestVersion))
                {
                    await ReportUpdateEventAsync("update_failed", latestVersion, "download-or-integrity-failed");
                    return;
                }

                // Second gate (defense in depth): verify the Authenticode signature of
                // the extracted package BEFORE writing the pending marker / staging —
                // and before any version on this device is reported installed.
                var zipPath = Path.Combine(Path.GetTempPath(), $"BelnoVio.{latestVersion}.zip");
                // zipPath rebuilds the same temp file name DownloadUpdateAsync wrote; the two
                // names must stay in step or this check opens the wrong file.
                if (!await VerifyPackageSignaturesAsync(zipPath, latestVersion))
                {
                    await ReportUpdateEventAsync("update_failed", latestVersion, "signature-verification-failed");
                    // The downloaded zip is discarded on a signature failure, so the next attempt
                    // downloads afresh; delete errors are ignored.
                    try { File.Delete(zipPath); } catch { }
                    return;
                }

                // The marker is set before the detached script runs, so the cycle after the
                // restart can compare versions. If scheduling fails, the marker remains, and the
                // next cycle reports update_failed because the running version is still older.
                WriteRegistryValue("PendingUpdateReport", latestVersion);
                await ReportUpdateEventAsync("update_started", latestVersion, null);
                await InstallUpdateAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check for updates");
            }
        }

        private static bool IsSafeVersion(string? v)
        {
            return !string.IsNullOrEmpty(v)
                && System.Text.RegularExpressions.Regex.IsMatch(v, @"^[0-9]+\.[0-9]+\.[0-9]+([-.][0-9A-Za-z.]+)?$");
        }

        /// <summary>
        /// Uses whatever _pendingOffer holds. When it is null, the download falls back to the
        /// legacy flat file name and the companion hash file.
        /// </summary>
        public async Task<bool> DownloadUpdateAsync(string version)
        {
            return await DownloadUpdateAsync(version, _pendingOffer);
        }

        private async Task<bool> DownloadUpdateAsync(string version, UpdateOffer? offer)
        {
            try
            {
                // Validate the version string before it hits a filename or URL.
                if (!IsSafeVersion(version))
                {
                    _logger.LogError("Refusing to download update with malformed version: " + version);
                    return false;
                }

                // The artifact path goes on the same base as the API calls, not on the raw
                // UpdateUrl.
                var baseUrl = ApiBaseUrl();
                // Prefer the cohort offer's server path ("/updates/<file>.zip");
                // fall back to the legacy flat filename.
                var relative = offer?.Url is string u && !string.IsNullOrEmpty(u)
                               && u.StartsWith("/updates/", StringComparison.Ordinal)
                    ? u
                    : $"/updates/BelnoVio.{version}.zip";
                // The offer's Url is used only when it starts with "/updates/". Otherwise the path
                // is the flat file name built from the version, e.g. version 1.2.3 with no offer
                // gives "/updates/" plus that name ending ".1.2.3.zip".
                var downloadUrl = $"{baseUrl}{relative}";
                // Named only by version in the temp folder; VerifyPackageSignaturesAsync's caller
                // and InstallUpdateAsync rebuild this exact path.
                var downloadPath = Path.Combine(Path.GetTempPath(), $"BelnoVio.{version}.zip");

                _logger.LogInformation($"Downloading update from {downloadUrl}");

                // Sent without the bearer token. The static client's 15-minute timeout bounds the
                // whole transfer.
                var response = await DownloadClient.GetAsync(downloadUrl);
                // With automatic redirects off, a 3xx reply arrives here as the final response, so
                // it is refused explicitly rather than followed.
                if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400)
                {
                    _logger.LogError($"Update download attempted redirect to '{response.Headers.Location}'; refusing");
                    return false;
                }
                // Any other non-success status throws HttpRequestException, which the catch below
                // turns into false.
                response.EnsureSuccessStatusCode();

                // The whole package is held in memory before being written, within the 15-minute
                // timeout.
                var data = await response.Content.ReadAsByteArrayAsync();
                await File.WriteAllBytesAsync(downloadPath, data);

                // Verify integrity. Prefer the sha256 the cohort offer carries and
                // fall back to the legacy companion hash file.
                string? expectedHash;
                // Lowercasing the expected value matches the lowercase hex that ComputeFileHash
                // produces, so an uppercase digest from the server still compares equal.
                if (offer != null && !string.IsNullOrEmpty(offer.Sha256))
                    expectedHash = offer.Sha256.Trim().ToLowerInvariant();
                else
                    expectedHash = (await GetExpectedHashAsync(version))?.Trim().ToLowerInvariant();
                var actualHash = ComputeFileHash(downloadPath);
                // An empty expected hash fails closed: with no value to compare, the file is
                // deleted and the download is treated as failed.
                if (string.IsNullOrEmpty(expectedHash) || expectedHash != actualHash)
                {
                    _logger.LogError("Update integrity check failed");
                    File.Delete(downloadPath);
                    return false;
                }

                _logger.LogInformation($"Update downloaded to {downloadPath}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download update");
                return false;
            }
        }

        /// <summary>
        /// Guarded replacement for <c>ZipFile.ExtractToDirectory</c>. Rejects any zip-slip
        /// entry, caps count/size so a crafted update package can't fill the disk, and refuses
        /// to ship an appsettings file.
        /// </summary>
        private bool ExtractUpdatePackageSafely(string zipPath, string destDir)
        {
            try
            {
                // The archive stays open across both passes below; the first pass only reads
                // metadata and the second extracts.
                using var archive = ZipFile.OpenRead(zipPath);
                // The entry count is checked before any entry is examined, so an archive with
                // thousands of tiny entries is rejected cheaply.
                if (archive.Entries.Count > MaxZipEntries)
                {
                    _logger.LogError($"Update package has {archive.Entries.Count} entries (max {MaxZipEntries})");
                    return false;
                }
                long total = 0;
                bool sawAgentExe = false;
                // Entry-name allowlist: agent release is flat (no subdirs needed),
                // [A-Za-z0-9._-] only. No traversal, no drive-letter, no UNC, no url-encoding.
                foreach (var entry in archive.Entries)
                {
                    var en = entry.FullName;
                    // Names must start with a letter or digit and contain no '/' or '\', so
                    // "lib/x.dll", "/abs.dll" and directory entries ending in '/' all fail. The
                    // ".." test catches names such as "a..b" that the pattern allows.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(en, @"^[A-Za-z0-9][A-Za-z0-9._-]*$")
                        || en.Contains(".."))
                    {
                        _logger.LogError($"Update package entry rejected: '{en}'");
                        return false;
                    }
                    // The check is a case-insensitive prefix test, so "appsettings.json" and
                    // "AppSettings.Production.json" are both refused, keeping the installed
                    // configuration from being overwritten.
                    if (en.StartsWith("appsettings", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogError("Update package tried to ship appsettings — refusing");
                        return false;
                    }

                    // ExternalAttributes upper 16 bits hold the Unix mode; 0xA000 = S_IFLNK.
                    // Refuse symlinks.
                    if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                    {
                        _logger.LogError($"Update package entry is a symlink: '{en}'");
                        return false;
                    }

                    // The total accumulates before the check, so the entry that pushes the sum
                    // past 512 MB fails. Example: three 200 MB entries reach 600 MB at the third
                    // and are rejected.
                    total += entry.Length;
                    if (entry.Length > MaxZipEntryBytes || total > MaxZipTotalBytes)
                    {
                        _logger.LogError($"Update package exceeds size limits (entry {entry.Length}, total {total})");
                        return false;
                    }
                    // Requires an exact top-level name match, so a package without the main
                    // executable never gets extracted.
                    if (en.Equals("BelnoVio.exe", StringComparison.OrdinalIgnoreCase))
                        sawAgentExe = true;
                }
                if (!sawAgentExe)
                {
                    _logger.LogError("Update package contains no BelnoVio.exe");
                    return false;
                }

                // Wipe the destination first so no stale files from a previous
                // install linger, then extract. (Archive names are already vetted above.)
                if (Directory.Exists(destDir))
                    Directory.Delete(destDir, recursive: true);
                Directory.CreateDirectory(destDir);

                foreach (var entry in archive.Entries)
                {
                    // entry.Name equals FullName here because names with separators were rejected
                    // above, so every file lands directly in destDir.
                    entry.ExtractToFile(Path.Combine(destDir, entry.Name), overwrite: true);
                }

                // Post-extraction: walk the destination and ensure no reparse points survived.
                foreach (var file in Directory.GetFiles(destDir))
                {
                    // Returning false here leaves the directory on disk;
                    // VerifyPackageSignaturesAsync's finally block removes it.
                    var attrs = File.GetAttributes(file);
                    if ((attrs & FileAttributes.ReparsePoint) != 0)
                    {
                        _logger.LogError($"Extracted file is a reparse point: '{file}'");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Update package extraction failed");
                return false;
            }
        }

        /// <summary>
        /// NTFS ACL the scratch dir so only LocalSystem and Administrators can read/modify it,
        /// so a non-privileged local user can't swap the extracted files during verification.
        /// </summary>
        private Task LockDownDirectoryAsync(string dirPath)
        {
            try
            {
                var sec = new System.Security.AccessControl.DirectorySecurity();
                // Protection drops all inherited entries, so only the two explicit rules added
                // below remain on the directory.
                sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                // The inheritance flags make both rules apply to files and subfolders created
                // later inside the directory.
                var inherit = System.Security.AccessControl.InheritanceFlags.ContainerInherit
                            | System.Security.AccessControl.InheritanceFlags.ObjectInherit;
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    inherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(
                        System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    inherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
                new DirectoryInfo(dirPath).SetAccessControl(sec);

                // Also lock down every file we extracted (in case any subdir exists).
                foreach (var f in Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories))
                {
                    // Files that already exist each get their own protected ACL with the same two
                    // principals, rather than depending on the directory's rules reaching them.
                    var fsec = new System.Security.AccessControl.FileSecurity();
                    fsec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    fsec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(
                            System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                        System.Security.AccessControl.FileSystemRights.FullControl,
                        System.Security.AccessControl.AccessControlType.Allow));
                    fsec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(
                            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                        System.Security.AccessControl.FileSystemRights.FullControl,
                        System.Security.AccessControl.AccessControlType.Allow));
                    new FileInfo(f).SetAccessControl(fsec);
                }
            }
            catch (Exception ex)
            {
                // ACL changes need admin rights. If they fail, we still proceed.
                _logger.LogWarning(ex, "Scratch dir ACL lockdown failed (continuing — service temp is already restricted)");
            }

            // All the work above is synchronous; the Task return only fits the await at the call
            // site, and ACL failures never stop verification.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Extract the package into a scratch dir, lock it down, then run Authenticode
        /// (Get-AuthenticodeSignature) on every binary. Refuses unsigned or wrongly signed
        /// updates before InstallUpdateAsync stages the swap.
        /// </summary>
        private async Task<bool> VerifyPackageSignaturesAsync(string zipPath, string version)
        {
            // The "-verify" suffix keeps this folder apart from the scratch folder
            // InstallUpdateAsync's script expands into.
            var verifyPath = Path.Combine(Path.GetTempPath(), $"BelnoVio.{version}-verify");
            // Declared outside the try so the finally block can delete the script file even after
            // an early return.
            string? scriptPath = null;
            try
            {
                // Safe extract (zip-slip guard + size caps).
                if (!ExtractUpdatePackageSafely(zipPath, verifyPath))
                    return false;

                // Lock down ACLs so no one can swap the binaries mid-verification.
                await LockDownDirectoryAsync(verifyPath);

                // Quotes are stripped because the value is spliced into a single-quoted PowerShell
                // literal. In the script it is regex-escaped and tested with -notmatch, which is a
                // case-insensitive substring test against the whole certificate Subject.
                var expectedCn = (_configuration["UpdateSignerCN"] ?? "TORRANOR TECHNOLOGIES LLC")
                    .Replace("'", string.Empty).Replace("\"", string.Empty);

                // Compound verification: signature valid + CN matches + code-signing EKU.
                // Verifies every .exe and .dll in the extracted package.
                var script = $@"
$files = Get-ChildItem -LiteralPath '{PsLiteral(verifyPath)}' -Recurse -File | Where-Object {{ $_.Extension -in '.exe','.dll' }}
if (-not $files -or $files.Count -eq 0) {{ exit 2 }}
foreach ($f in $files) {{
    $sig = Get-AuthenticodeSignature -LiteralPath $f.FullName
    if ($sig.Status -ne 'Valid') {{ Write-Output ""REJECT:$($f.Name):$($sig.Status)""; exit 1 }}
    $cert = $sig.SignerCertificate
    if ($cert.Subject -notmatch [regex]::Escape('{expectedCn}')) {{ Write-Output ""REJECT-CN:$($f.Name):$($cert.Subject)""; exit 1 }}
    $eku = $cert.EnhancedKeyUsageList | Where-Object {{ $_.ObjectId.Value -eq '1.3.6.1.5.5.7.3.3' }}
    if (-not $eku) {{ Write-Output ""REJECT-EKU:$($f.Name)""; exit 1 }}
}}
exit 0";
                // The script is written to a file when the invocation asks for one.
                var psInvocation = PowerShellInvocation.Build(script, createOnly: false);
                // The script exits 0 only when every .exe and .dll is Valid, names the expected
                // signer and has the code-signing EKU. It exits 2 when no binaries are found and 1
                // on the first rejection, printing a REJECT line. ScriptPath may be null, and the
                // script text is written only when a path comes back.
                scriptPath = psInvocation.ScriptPath;
                if (scriptPath != null) await File.WriteAllTextAsync(scriptPath, script);

                var psi = psInvocation.Info;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                // Standard output is read to the end before waiting for exit, so a full output
                // pipe cannot block the child while this method waits.
                using var proc = Process.Start(psi)!;
                string stdout = await proc.StandardOutput.ReadToEndAsync();
                await proc.WaitForExitAsync();
                // Any non-zero exit rejects the package, and the REJECT line from standard output
                // is logged for diagnosis.
                if (proc.ExitCode != 0)
                {
                    _logger.LogError($"Update package signature check failed (exit {proc.ExitCode}): {stdout.Trim()}");
                    return false;
                }
                _logger.LogInformation("Update package Authenticode verification passed");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Update package signature check errored");
                return false;
            }
            finally
            {
                // Runs on every path, including early returns and exceptions. File.Exists(null)
                // returns false, so a null scriptPath is skipped without throwing.
                try { if (Directory.Exists(verifyPath)) Directory.Delete(verifyPath, recursive: true); } catch { }
                try { if (File.Exists(scriptPath)) File.Delete(scriptPath!); } catch { }
            }
        }

        /// <summary>
        /// Schedules a detached updater that stops the service, swaps binaries, restarts.
        /// </summary>
        public async Task<bool> InstallUpdateAsync()
        {
            try
            {
                // With no offer set, version is null, IsSafeVersion fails, and nothing is
                // scheduled.
                var version = _pendingOffer?.Version;
                if (!IsSafeVersion(version))
                {
                    _logger.LogError("Refusing to install update with malformed version: " + version);
                    return false;
                }

                // Must match the temp file name DownloadUpdateAsync wrote; the detached script
                // expands and then deletes this file.
                var packagePath = Path.Combine(Path.GetTempPath(), $"BelnoVio.{version}.zip");
                // The install folder is wherever the running process's main executable lives, so
                // the copy targets the live service files.
                var serviceInstallPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!;
                var serviceName = _configuration["ServiceName"] ?? "TORRANOR RMM Agent";

                _logger.LogInformation($"Scheduling update {version} from {packagePath} to {serviceInstallPath}");

                // Stage the new binaries into a scratch dir, then have the detached updater
                // stop the service, copy, restart, clean up, and self-delete.
                var scratch = Path.Combine(Path.GetTempPath(), $"BelnoVio.{version}");
                // The script sets UpgradeInProgress, sleeps five seconds, stops the service, and
                // waits up to 30 seconds for the process to exit. It then expands the zip again
                // with Expand-Archive into the scratch folder, copies each file with up to five
                // tries two seconds apart, starts the service, and cleans up. Its last step
                // deletes its own file through $MyInvocation.
                var script = $@"
New-Item -Path 'HKLM:\SOFTWARE\TORRANOR TECHNOLOGIES\TORRANOR RMM Agent' -Force | Out-Null
Set-ItemProperty -Path 'HKLM:\SOFTWARE\TORRANOR TECHNOLOGIES\TORRANOR RMM Agent' -Name UpgradeInProgress -Value (""$((Get-Date).ToUniversalTime().ToString('o'))|selfupdate"") -ErrorAction SilentlyContinue
Start-Sleep -Seconds 5
& sc.exe stop '{PsLiteral(serviceName)}' | Out-Null
# Wait for the agent process to fully exit so binaries are not locked
$deadline = (Get-Date).AddSeconds(30)
while ((Get-Process -Name 'BelnoVio' -ErrorAction SilentlyContinue) -and (Get-Date) -lt $deadline) {{ Start-Sleep -Milliseconds 500 }}
Start-Sleep -Seconds 2
Expand-Archive -Path '{PsLiteral(packagePath)}' -DestinationPath '{PsLiteral(scratch)}' -Force
foreach ($f in Get-ChildItem '{PsLiteral(scratch)}') {{
    for ($i = 0; $i -lt 5; $i++) {{
        try {{ Copy-Item $f.FullName (Join-Path '{PsLiteral(serviceInstallPath)}' $f.Name) -Force; break }} catch {{ Start-Sleep -Seconds 2 }}
    }}
}}
& sc.exe start '{PsLiteral(serviceName)}' | Out-Null
Remove-ItemProperty -Path 'HKLM:\SOFTWARE\TORRANOR TECHNOLOGIES\TORRANOR RMM Agent' -Name UpgradeInProgress -ErrorAction SilentlyContinue
Remove-Item '{PsLiteral(packagePath)}' -Force -ErrorAction SilentlyContinue
Remove-Item '{PsLiteral(scratch)}' -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue
";
                var updateInvocation = PowerShellInvocation.Build(script, createOnly: true);
                // The updater script is written to a temp file when the invocation asks for one.
                var updateScriptPath = updateInvocation.ScriptPath;
                if (updateScriptPath != null)
                    await File.WriteAllTextAsync(updateScriptPath, script);

                var psi = updateInvocation.Info;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The child process is not awaited: it stops this service from outside, which is
                // why the work is handed off rather than done in-process.
                Process.Start(psi);

                _logger.LogInformation("Detached updater scheduled; service will restart with the new version");
                // True means only that the updater was launched. The real outcome is reported on
                // the next cycle through PendingUpdateReport.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to schedule update");
                return false;
            }
        }

        /// <summary>Escapes a value for use inside a single-quoted PowerShell string.</summary>
        private static string PsLiteral(string value)
        {
            // Doubling single quotes is PowerShell's escape inside single-quoted strings, e.g.
            // C:\a'b becomes C:\a''b.
            return value.Replace("'", "''");
        }

        private string GetCurrentVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString();
        }

        private static string? ReadRegistryValue(string name)
        {
            try
            {
                // A missing key yields null, as does any exception, so callers treat unreadable
                // and absent values the same.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
                return key?.GetValue(name)?.ToString();
            }
            catch { return null; }
        }

        private static void WriteRegistryValue(string name, string value)
        {
            try
            {
                // CreateSubKey creates the key when it is missing. Errors are swallowed, so
                // without HKLM write access the throttle and marker values silently fail to
                // persist.
                using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegistryKeyPath);
                if (string.IsNullOrEmpty(value))
                    key?.DeleteValue(name, throwOnMissingValue: false);
                else
                    key?.SetValue(name, value);
            }
            catch { }
        }

        private async Task<string?> GetExpectedHashAsync(string version)
        {
            try
            {
                var updateUrl = _configuration["UpdateUrl"] ?? "http://localhost:3000/updates";
                var hashUrl = $"{updateUrl}/BelnoVio.{version}.sha256";
                // Any failure returns null, which DownloadUpdateAsync treats as an integrity
                // failure.
                return await _httpClient.GetStringAsync(hashUrl);
            }
            catch
            {
                return null;
            }
        }

        private string ComputeFileHash(string filePath)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = sha256.ComputeHash(stream);
            // BitConverter yields "AB-CD-..."; removing the dashes and lowercasing gives the
            // 64-character lowercase hex used in the comparison.
            return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }

        private bool IsNewerVersion(string newVersion, string currentVersion)
        {
            // Version compares numerically part by part, so 1.10.0 counts as newer than 1.9.5,
            // unlike a string comparison.
            var newVer = new Version(newVersion);
            var currentVer = new Version(currentVersion);
            return newVer > currentVer;
        }

        public void Dispose()
        {
            // Stops future callbacks; a check that is already running is not awaited.
            _updateTimer?.Dispose();
        }
    }
}
