/*
 * Builds the powershell.exe start info for a script. A script meant to outlive the agent
 * (createOnly) runs from a temp .ps1 file that the caller writes; any other script is passed inline
 * as -EncodedCommand (Base64 of its UTF-16LE text), so no file is needed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TORRANOR.RMM.Agent.Services
{
    /// <summary>
    /// A PowerShell start info and, for a file-based run, the script path the caller must write.
    /// </summary>
    public sealed class PowerShellInvocation
    {
        /// <summary>The .ps1 path the caller writes the script to; null for an inline run.</summary>
        public string? ScriptPath { get; }
        public ProcessStartInfo Info { get; }

        private PowerShellInvocation(string? scriptPath, ProcessStartInfo info)
        {
            ScriptPath = scriptPath;
            Info = info;
        }

        /// <summary>
        /// With createOnly a fresh temp .ps1 path is returned and the process runs it with -File;
        /// otherwise the script text itself is the command.
        /// </summary>
        public static PowerShellInvocation Build(string script, bool createOnly)
        {
            string? scriptPath = null;
            string target;
            if (createOnly)
            {
                scriptPath = Path.Combine(Path.GetTempPath(), $"BelnoVio-{Guid.NewGuid():N}.ps1");
                target = $"-File \"{scriptPath}\"";
            }
            else
            {
                target = "-EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            }

            var info = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass " + target,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            return new PowerShellInvocation(scriptPath, info);
        }
    }
}
