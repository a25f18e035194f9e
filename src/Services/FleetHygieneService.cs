/*
 * Finds leftover agent installs on this machine and reports them without changing anything.
 * ScanAndReportAsync limits runs with a 12-hour window, then runs ScanInternal on a worker thread.
 * ScanInternal gathers findings from four sources: services whose name or display name matches the
 * marker text, matching folders under the Program Files roots, matching uninstall registry
 * entries, and a legacy registry key. When there is at least one finding, they are all queued as
 * one zombie_candidate telemetry event. The only shared state is the time of the last scan.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace TORRANOR.RMM.Agent.Services;

/// <summary>
/// True-up of the agent FLEET — a separate concern from per-device remediation:
///   - detects DUPLICATE / ORPHAN / SHADOW agent installs on this device
///   - reports them as fleet-hygiene signals through the AgentTelemetry queue
///
/// REPORT-ONLY by design. NEVER self-deletes, never kills a process, never removes
/// a service.
/// </summary>
public static class FleetHygieneService
{
    /// <summary>
    /// Exact service name of the running agent; the duplicate-service pass skips it.
    /// </summary>
    private const string ServiceNameSelf = "TORRANOR RMM Agent";
    private const string LegacyRegistryKeyPath = @"SOFTWARE\TORRANOR Systems\TORRANOR RMM Agent";

    // Upgrade codes of the agent's own MSI and of the Bundle wrapper.
    private const string UpgradeCodeGuid = "33333333-3333-3333-3333-333333333333";
    private const string BundleUpgradeCodeGuid = "99999999-9999-4999-8999-999999999999";

    // 12h throttle — without it every call would re-emit `zombie_candidate`.
    private static readonly TimeSpan MinScanInterval = TimeSpan.FromHours(12);
    /// <summary>
    /// Shared by every caller; DateTime.MinValue lets the first call always pass the throttle.
    /// </summary>
    private static DateTime _lastScan = DateTime.MinValue;

    /// <summary>
    /// Returns without doing anything while throttled. Example: after a scan at 08:00 UTC, a call
    /// at 19:59 is skipped and a call at 20:00 runs.
    /// </summary>
    public static async Task ScanAndReportAsync(IConfiguration configuration, ILogger? logger)
    {
        // Throttle: skip until MinScanInterval has elapsed since _lastScan.
        if (DateTime.UtcNow - _lastScan < MinScanInterval) return;
        // The timestamp is set before scanning, so a scan that throws still blocks the next
        // attempt for 12 hours.
        _lastScan = DateTime.UtcNow;

        try
        {
            // Moves the blocking registry, file and process work onto the thread pool. Any
            // exception not caught inside, such as one from listing a directory, ends the whole
            // scan and is logged below.
            await Task.Run(() => ScanInternal(configuration, logger));
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Fleet hygiene scan failed (non-fatal)");
        }
    }

    private static void ScanInternal(IConfiguration configuration, ILogger? logger)
    {
        // Folder of the running executable, used to tell this live install apart from leftovers in
        // passes 1 to 3.
        string ownInstall = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName!) ?? "";
        // Holds findings of mixed types: anonymous objects, JObjects and UninstallEntry instances.
        var findings = new List<object>();

        // ─── 1) Duplicate agent services (different service key, same agent) ──
        foreach (var svc in ServiceController.GetServices())
        {
            // Each controller holds a service manager handle, released at the end of its pass.
            using var ownedService = svc;
            string name;
            // Reading a property can throw for a service that goes away during enumeration, so
            // such services are skipped.
            try { name = svc.ServiceName; } catch { continue; }
            string display = "";
            try { display = svc.DisplayName; } catch { }
            if (!(LooksTorranor(name) || LooksTorranor(display))) continue;
            // Case-insensitive match, so the live agent is never reported as its own duplicate.
            if (string.Equals(name, ServiceNameSelf, StringComparison.OrdinalIgnoreCase)) continue;

            string? imagePath = GetServiceImagePath(name);
            findings.Add(ClassifyService(name, display, imagePath, ownInstall));
        }

        // ─── 2) Orphan agent directories (no longer the active install) ─────
        foreach (var root in ProgramFilesRoots())
        {
            if (!Directory.Exists(root)) continue;
            // Only two levels are searched: a marker-named folder under a Program Files root, then
            // its subfolders that also match the marker or are named BelnoVio.
            foreach (var dir in Directory.GetDirectories(root))
            {
                string leaf = Path.GetFileName(dir);
                if (!LooksTorranor(leaf)) continue;
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    string subLeaf = Path.GetFileName(sub);
                    if (!LooksTorranor(subLeaf) && !subLeaf.Equals("BelnoVio", StringComparison.OrdinalIgnoreCase)) continue;
                    // Full paths are compared without trailing backslashes, so "C:\X\" and "C:\X"
                    // count as the same folder.
                    if (Path.GetFullPath(sub).TrimEnd('\\').Equals(ownInstall.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;
                    findings.Add(new
                    {
                        category = "orphan_directory",
                        path = sub,
                        exePresent = File.Exists(Path.Combine(sub, "BelnoVio.exe")),
                        lastWriteUtc = Directory.GetLastWriteTimeUtc(sub).ToString("o"),
                    });
                }
            }
        }

        // ─── 3) Stale uninstall entries (orphan msiexec records) ─────────────
        // Every agent-looking uninstall entry whose InstallLocation is set and is
        // not our own live install is reported.
        foreach (var entry in EnumerateUninstallEntries())
        {
            // An entry with no InstallLocation becomes an empty string and is never reported.
            string installDir = (entry.InstallLocation ?? "").TrimEnd('\\');
            bool isOwnPerMachine = !string.IsNullOrEmpty(installDir) &&
                installDir.Equals(ownInstall.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (isOwnPerMachine) continue; // skip our own live per-machine install
            // Together with the branch below, this reports every entry whose location is set and
            // is not this install, whether or not that folder still exists.
            bool locationGone = !string.IsNullOrEmpty(installDir) && !Directory.Exists(installDir);
            bool pointsElsewhere = !string.IsNullOrEmpty(installDir) && !isOwnPerMachine;
            // Stale = pointed-at install location is missing, OR points at an existing
            // install location other than ours.
            if (locationGone || (pointsElsewhere && Directory.Exists(installDir)))
                findings.Add(entry);
        }

        // ─── 4) Legacy Registry keys ─────────────
        try
        {
            // Opened read-only; a key that is missing or has no values adds no finding.
            using var legacy = Registry.LocalMachine.OpenSubKey(LegacyRegistryKeyPath);
            if (legacy != null)
            {
                var values = legacy.GetValueNames();
                if (values.Length > 0)
                {
                    findings.Add(new
                    {
                        category = "legacy_registry",
                        path = $"HKLM\\{LegacyRegistryKeyPath}",
                        valueNames = values,
                    });
                    // The legacy key is also queued as its own event, so it appears both here and
                    // inside the zombie_candidate list.
                    AgentTelemetry.Enqueue("legacy_registry", new { valueNames = values });
                }
            }
        }
        catch { }

        // A clean scan only writes a log line; nothing goes to telemetry.
        if (findings.Count > 0)
        {
            logger?.LogWarning("Fleet hygiene: {Count} zombie/orphan candidate(s) detected (report-only)", findings.Count);
            AgentTelemetry.Enqueue("zombie_candidate", new { candidates = findings });
        }
        else
        {
            logger?.LogInformation("Fleet hygiene scan clean — no zombie candidates");
        }
    }

    // ── helpers ────────────────────────────────────────────────────────

    /// <summary>Matches "torranor" OR "rmm agent".</summary>
    private static bool LooksTorranor(string? s)
    {
        // Case-insensitive substring test. For example, "Backup RMM Agent" matches through its
        // "rmm agent" part.
        if (string.IsNullOrEmpty(s)) return false;
        return s.IndexOf("torranor", StringComparison.OrdinalIgnoreCase) >= 0
            || s.IndexOf("rmm agent", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Reads the current ImagePath for a service from its registry key.</summary>
    private static string? GetServiceImagePath(string serviceName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
            var raw = key?.GetValue("ImagePath")?.ToString();
            if (string.IsNullOrEmpty(raw)) return null;
            // Strip leading double-quote then trim at first '.exe' + closing quote
            // or whitespace; handles ImagePaths like `"C:\Program Files\X\Y.exe" -service`.
            string trimmed = raw.Trim().Trim('"');
            // Example: the ImagePath "C:\Program Files\X\Y.exe" -service loses its leading quote
            // at Trim, and cutting after ".exe" gives C:\Program Files\X\Y.exe. The trailing quote
            // at the end of the raw value is removed only if nothing follows it.
            int exeAt = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Paths without ".exe" are returned trimmed but not cut.
            if (exeAt >= 0) return trimmed.Substring(0, exeAt + 4).Trim('"', ' ');
            return trimmed;
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds a finding for a duplicate service: status, binary presence, version
    /// info and Authenticode signature.
    /// </summary>
    private static object ClassifyService(string name, string display, string? imagePath, string ownInstallDir)
    {
        // Returned as a JObject so fields can be added step by step as each check succeeds.
        var obj = new JObject
        {
            ["category"] = "duplicate_service",
            ["serviceName"] = name,
            ["displayName"] = display,
            ["imagePath"] = imagePath,
        };
        try
        {
            // Status is left out if the service cannot be queried.
            using var sc = new ServiceController(name);
            obj["status"] = sc.Status.ToString();
        }
        catch { }

        // With no binary on disk, the version and signature checks are skipped and only the
        // missing-binary suspicion is recorded.
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
        {
            obj["exeExists"] = false;
            obj["suspicion"] = "service points at a missing binary";
            return obj;
        }
        obj["exeExists"] = true;
        // The trailing backslash prevents false prefix matches. With own folder C:\PF\A, the file
        // C:\PF\A\bin\x.exe gives true but C:\PF\AB\x.exe gives false.
        obj["underOwnInstallDir"] = Path.GetFullPath(imagePath)
            .StartsWith(ownInstallDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

        try
        {
            var fv = FileVersionInfo.GetVersionInfo(imagePath);
            obj["fileVersion"] = fv.FileVersion;
            obj["productName"] = fv.ProductName;
            obj["companyName"] = fv.CompanyName;
        }
        catch { }

        // Authenticode — confirm TORRANOR-signed. Use PowerShell's Get-AuthenticodeSignature
        // since .NET's WinTrust wrappers require manual P/Invoke.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"$s=Get-AuthenticodeSignature -LiteralPath $env:FLEET_HYGIENE_TARGET;Write-Output ($s.Status.ToString() + '|' + $s.SignerCertificate.Subject)\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            };
            // The path goes through an environment variable, so it never becomes part of the
            // command text and needs no quoting there.
            psi.Environment["FLEET_HYGIENE_TARGET"] = imagePath;
            using var p = Process.Start(psi)!;
            string verdict = p.StandardOutput.ReadToEnd().Trim();
            // Output is read to the end first; the wait then gives the process at most 15 seconds
            // to exit.
            p.WaitForExit(15000);
            // The expected output is "status|subject". If it has no '|', the subject stays empty
            // and signedByTorranor is false.
            var parts = verdict.Split('|');
            obj["signatureStatus"] = parts[0];
            obj["signerSubject"] = parts.Length > 1 ? parts[1] : "";
            obj["signedByTorranor"] = parts.Length > 1 && parts[1].IndexOf("TORRANOR TECHNOLOGIES", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { obj["signatureStatus"] = "check_failed"; }

        return obj;
    }

    /// <summary>
    /// The 64-bit Program Files root is always yielded, with a fixed fallback path. The x86 root is
    /// yielded only when its variable is set.
    /// </summary>
    private static IEnumerable<string> ProgramFilesRoots()
    {
        string pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
        yield return pf;
        string? pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        if (!string.IsNullOrEmpty(pf86)) yield return pf86;
    }

    /// <summary>
    /// Enumerates the HKLM uninstall hives for entries whose DisplayName looks
    /// like the agent.
    /// </summary>
    private static IEnumerable<UninstallEntry> EnumerateUninstallEntries()
    {
        // Both the native and WOW6432Node uninstall views are read, so 32-bit and 64-bit installs
        // are both found.
        string[] hives = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };
        foreach (var hive in hives)
        {
            using var root = Registry.LocalMachine.OpenSubKey(hive);
            if (root == null) continue;
            foreach (var subName in root.GetSubKeyNames())
            {
                // C# does not allow yield return inside a try that has a catch, so the entry is
                // built inside the try and yielded after it.
                UninstallEntry? entry = null;
                try
                {
                    using var k = root.OpenSubKey(subName);
                    string? display = k?.GetValue("DisplayName")?.ToString();
                    if (string.IsNullOrEmpty(display)) continue;
                    if (!LooksTorranor(display)) continue;
                    entry = new UninstallEntry
                    {
                        productCode = subName,
                        displayName = display,
                        displayVersion = k?.GetValue("DisplayVersion")?.ToString(),
                        installLocation = k?.GetValue("InstallLocation")?.ToString(),
                    };
                }
                catch { continue; }
                if (entry != null) yield return entry;
            }
        }
    }

    /// <summary>
    /// Each entry object is added to findings as it is, so its fields, including the fixed
    /// category, make up that finding.
    /// </summary>
    private class UninstallEntry
    {
        public string? productCode;
        public string? displayName;
        public string? displayVersion;
        public string? installLocation;
        public string InstallLocation => installLocation ?? "";
        /// <summary>
        /// Constant label that marks these findings among the other categories.
        /// </summary>
        public string category = "stale_uninstall_entry";
    }
}
