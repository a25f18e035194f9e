/*
 * Starts the agent in one of two modes. With a first argument of recovery-code (any letter case)
 * it reads a code from the console, writes it to the agent's registry key and exits. Otherwise it
 * builds a Windows-service host that runs Worker and registers the agent's services as singletons.
 * That host logs only to the console and the Application event log.
 */
using TORRANOR.RMM.Agent.Services;

namespace TORRANOR.RMM.Agent
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // One-shot mode: stage a recovery code, then exit (not the service).
            // Run elevated: TORRANOR.RMM.Agent.exe recovery-code  → prompts (input hidden)
            // → writes HKLM\SOFTWARE\TORRANOR TECHNOLOGIES\TORRANOR RMM Agent\RecoveryCode.
            // The running agent presents the staged code when the server asks for it.
            if (args.Length > 0 && args[0].Equals("recovery-code", StringComparison.OrdinalIgnoreCase))
            {
                // Returning here means the host is never built, so this mode runs no service code
                // and needs no running service.
                StageRecoveryCode();
                return;
            }

            // CreateDefaultBuilder also supplies the IConfiguration that Worker and AgentTelemetry
            // read for UpdateUrl and ServerUrl.
            var host = Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "TORRANOR RMM Agent";
                })
                .ConfigureServices((hostContext, services) =>
                {
                    // The host builds Worker once and injects the singletons registered below, so
                    // Worker shares one instance of each service for the process lifetime.
                    services.AddHostedService<Worker>();
                    services.AddSingleton<IWebSocketClient, WebSocketClient>();
                    services.AddSingleton<IDeviceRegistration, DeviceRegistration>();
                    services.AddSingleton<IMonitoringService, MonitoringService>();
                    services.AddSingleton<IManagementService, ManagementService>();
                    services.AddSingleton<IUpdateService, UpdateService>();
                    services.AddHttpClient();
                    // UpdateService takes a plain HttpClient; the factory above makes it.
                    services.AddSingleton(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient());
                })
                .ConfigureLogging((hostContext, logging) =>
                {
                    // Clearing first drops the default providers, so log output goes only to the
                    // two sinks added next.
                    logging.ClearProviders();
                    logging.AddConsole();
                    // The Event Log exists only on Windows; elsewhere the console is the only sink.
                    if (OperatingSystem.IsWindows())
                        logging.AddEventLog(settings =>
                        {
                            settings.SourceName = "TORRANOR RMM Agent";
                            settings.LogName = "Application";
                        });
                })
                .Build();

            await host.RunAsync();
        }

        private static void StageRecoveryCode()
        {
            Console.WriteLine("TORRANOR RMM Agent — device key recovery");
            Console.WriteLine("Enter the recovery code from your administrator (input hidden), then press Enter:");
            var sb = new System.Text.StringBuilder();
            while (true)
            {
                // intercept: true stops the pressed key from echoing, which keeps the typed code
                // off the screen.
                var k = Console.ReadKey(intercept: true);
                if (k.Key == ConsoleKey.Enter) break;
                // Backspace removes the last buffered character; on an empty buffer it does
                // nothing rather than failing.
                if (k.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
                // Other control keys such as Tab or Escape are dropped, so only printable
                // characters reach the code.
                if (!char.IsControl(k.KeyChar)) sb.Append(k.KeyChar);
            }
            Console.WriteLine();
            // Surrounding spaces are cut and letters upper-cased, so " abcd-efgh-ijkl" is stored
            // as "ABCD-EFGH-IJKL".
            var code = sb.ToString().Trim().ToUpperInvariant();
            sb.Clear();
            // Any input shorter than 12 characters, including an empty line, is rejected and
            // nothing is written.
            if (code.Length < 12)
            {
                Console.WriteLine("No code entered. Nothing was stored.");
                return;
            }
            try
            {
                // Writing under HKLM needs elevation; without it the call throws and the catch
                // below prints the reason.
                using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TORRANOR TECHNOLOGIES\TORRANOR RMM Agent");
                // Writing the value replaces any code already staged.
                key.SetValue("RecoveryCode", code);
                Console.WriteLine("Recovery code staged. Restarting the service will begin recovery (or it will retry on its next reconnect).");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to stage recovery code (run elevated): " + ex.Message);
            }
        }
    }
}
