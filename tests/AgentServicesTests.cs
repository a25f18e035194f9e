/*
 * Tests the agent services at three levels. Worker runs end to end over a scripted fake socket,
 * and management dispatch and the monitoring loop run against the same kind of fake.
 * UpgradeMarker's and PowerShellInvocation's pure helpers are called directly, and the
 * network-facing classes talk to a loopback HTTP host that each test starts with its own routes
 * and disposes through await using. AgentTelemetry is static, so its queue is state shared across
 * tests rather than owned by one.
 */
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using TORRANOR.RMM.Agent.Services;
using Xunit;

namespace TORRANOR.RMM.Agent.Tests
{
    public class WorkerTests
    {
        /// <summary>Runs the real Worker over the fake socket until its inbox is empty, then stops it.</summary>
        private static async Task RunUntilDrainedAsync(FakeRegistration registration, FakeSocket socket)
        {
            // The real monitoring and management services share the one fake socket, so every
            // system_info and metrics message the Worker causes lands in socket.Sent.
            var monitoring = new MonitoringService(NullLogger<MonitoringService>.Instance, socket);
            var management = new ManagementService(NullLogger<ManagementService>.Instance, monitoring);
            var config = LoopbackHost.Config(("ServerUrl", "ws://127.0.0.1:9"));
            using var update = new UpdateService(NullLogger<UpdateService>.Instance, config, new HttpClient(), registration);
            var worker = new Worker(NullLogger<Worker>.Instance, socket, registration, monitoring, management, update, config);

            await worker.StartAsync(CancellationToken.None);
            // This stops either when the inbox reports drained or after 20 seconds. A timeout does
            // not fail here, so a stuck Worker shows up as failed assertions afterwards.
            await Task.WhenAny(socket.Drained.Task, Task.Delay(TimeSpan.FromSeconds(20)));
            await worker.StopAsync(CancellationToken.None);
        }

        [Fact]
        public async Task Worker_HandlesRotationPassesOthersOnAndReregistersWhenRejected()
        {
            var registration = new FakeRegistration();
            var socket = new FakeSocket();
            socket.Inbox.Enqueue("{\"type\":\"token_rotated\",\"token\":\"t2\"}");
            socket.Inbox.Enqueue("{\"type\":\"system_info\"}");
            // The null entry plays a server close. Together with the PolicyViolation status and
            // the "Device not registered" text set below, it is the rejection the test expects to
            // trigger "reregister".
            socket.Inbox.Enqueue(null);
            socket.LastCloseStatus = WebSocketCloseStatus.PolicyViolation;
            socket.LastCloseDescription = "Device not registered";
            await RunUntilDrainedAsync(registration, socket);

            Assert.Contains("token:t2", registration.Calls);
            Assert.Contains("reregister", registration.Calls);
            // One on connect, one for the pushed request, one on the reconnect after the drop.
            Assert.Equal(3, socket.Sent.Count(m => JObject.Parse(m)["type"]?.ToString() == "system_info"));
        }

        [Fact]
        public async Task Worker_AnswersRecoveryChallengeAndEnrollmentThenClearsTheCode()
        {
            var registration = new FakeRegistration { RecoveryCode = "RC-1", PublicKey = "pk" };
            var socket = new FakeSocket();
            socket.Inbox.Enqueue("{\"type\":\"recovery_required\"}");
            socket.Inbox.Enqueue("{\"type\":\"auth_challenge\",\"nonce\":\"n1\"}");
            socket.Inbox.Enqueue("{\"type\":\"enrollment_challenge\",\"nonce\":\"n2\"}");
            socket.Inbox.Enqueue("{\"type\":\"key_replacement_pending\"}");
            await RunUntilDrainedAsync(registration, socket);

            // Of uses Single, so each reply type must be sent exactly once; a missing or
            // duplicated reply fails the test.
            var sent = socket.Sent.Select(JObject.Parse).ToList();
            JObject Of(string type) => sent.Single(m => m["type"]?.ToString() == type);
            Assert.Equal("RC-1", Of("recovery_auth")["code"]?.ToString());
            Assert.Equal("sig:n1.dev-1.connect", Of("auth_proof")["signature"]?.ToString());
            Assert.Equal("pk", Of("enroll_key")["publicKey"]?.ToString());
            Assert.Equal("sig:n2", Of("enroll_key")["secretSignature"]?.ToString());
            // The code must be cleared once the recovery and enrollment exchange has run.
            Assert.Null(registration.RecoveryCode);
        }
    }

    public class ManagementAndMonitoringTests
    {
        [Theory]
        [InlineData("{\"type\":\"system_info\"}", 1)]
        [InlineData("{\"type\":\"reboot_now\"}", 0)]
        [InlineData("hello", 0)]
        public async Task ProcessCommand_AnswersSystemInfoOnlyAndNeverThrows(string message, int expectedSends)
        {
            // All three inputs must complete without throwing. Only system_info may send, and both
            // an unknown type and non-JSON text must send nothing.
            var socket = new FakeSocket { Connected = true };
            var management = new ManagementService(NullLogger<ManagementService>.Instance,
                new MonitoringService(NullLogger<MonitoringService>.Instance, socket));
            await management.ProcessCommandAsync(message);
            Assert.Equal(expectedSends, socket.Sent.Count);
        }

        [Theory]
        [InlineData(false, 0)]
        [InlineData(true, 1)]
        public async Task Monitoring_SendsMetricsOnlyWhileConnectedAndEndsOnCancel(bool connected, int expectedSends)
        {
            var socket = new FakeSocket { Connected = connected };
            var monitoring = new MonitoringService(NullLogger<MonitoringService>.Instance, socket);
            // With a 30-second Interval and a 300 ms cancel, only the immediate first pass runs
            // before the delay is cancelled. A connected socket therefore gets exactly one metrics
            // message and a disconnected one none, and the call returns rather than throwing.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            await monitoring.StartMonitoringAsync(cts.Token);
            Assert.Equal(expectedSends, socket.Sent.Count);
            Assert.All(socket.Sent, m => Assert.Equal("metrics", JObject.Parse(m)["type"]?.ToString()));
        }
    }

    public class UpgradeMarkerAndPowerShellTests
    {
        [Fact]
        public void Marker_IsFreshOnlyWithinTheStaleWindow()
        {
            // A fixed now keeps the test independent of the clock. One minute back is inside the
            // five-minute window, one hour back is stale, "garbage" fails to parse, and null is
            // never fresh.
            var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            Assert.True(UpgradeMarker.IsFresh(now.AddMinutes(-1).ToString("o") + "|selfupdate", now));
            Assert.False(UpgradeMarker.IsFresh(now.AddHours(-1).ToString("o") + "|selfupdate", now));
            Assert.False(UpgradeMarker.IsFresh("garbage|selfupdate", now));
            Assert.False(UpgradeMarker.IsFresh(null, now));
        }

        [Fact]
        public void VersionChange_IsSeenWhenRecordedDiffersOrIsMissing()
        {
            Assert.False(UpgradeMarker.HasVersionChanged("1.2.3.0", "1.2.3.0"));
            Assert.True(UpgradeMarker.HasVersionChanged("1.2.2.0", "1.2.3.0"));
            // A missing recorded version counts as a change, so a first run also records its
            // version.
            Assert.True(UpgradeMarker.HasVersionChanged(null, "1.2.3.0"));
        }

        [Fact]
        public void Build_CreateOnlyRunsATempFile_OtherwiseTheEncodedScript()
        {
            var file = PowerShellInvocation.Build("Write-Output 1", createOnly: true);
            // Build only picks the path and does not write the file, so this checks just the
            // extension and the -File argument.
            Assert.EndsWith(".ps1", file.ScriptPath);
            Assert.Contains($"-File \"{file.ScriptPath}\"", file.Info.Arguments);

            var inline = PowerShellInvocation.Build("Write-Output 1", createOnly: false);
            Assert.Null(inline.ScriptPath);
            // Base64 contains no spaces, so the last space-separated token is the whole encoded
            // script. Decoding it as UTF-16LE must give back the original text.
            var encoded = inline.Info.Arguments.Split(' ').Last();
            Assert.Equal("Write-Output 1", Encoding.Unicode.GetString(Convert.FromBase64String(encoded)));
            Assert.Equal("powershell.exe", inline.Info.FileName);
        }
    }

    public class PortalConnectionTests
    {
        [Fact]
        public async Task WebSocketClient_JoinsFramesSendsBearerAndKeepsCloseReason()
        {
            string? seenQuery = null, seenAuth = null;
            // The route records the query and the Authorization header, sends one text message
            // split across two frames, then closes with PolicyViolation.
            var (app, url) = await LoopbackHost.StartAsync(a => a.Map("/ws", async (HttpContext c) =>
            {
                seenQuery = c.Request.Query["deviceId"];
                seenAuth = c.Request.Headers.Authorization;
                using var ws = await c.WebSockets.AcceptWebSocketAsync();
                await ws.SendAsync(Encoding.UTF8.GetBytes("{\"type\":"), WebSocketMessageType.Text, false, default);
                await ws.SendAsync(Encoding.UTF8.GetBytes("\"x\"}"), WebSocketMessageType.Text, true, default);
                await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "Device not registered", default);
            }));
            await using var _ = app;
            var client = new WebSocketClient(NullLogger<WebSocketClient>.Instance,
                LoopbackHost.Config(("ServerUrl", url)), new FakeRegistration());

            await client.ConnectAsync();
            Assert.True(client.IsConnected);
            Assert.Equal("{\"type\":\"x\"}", await client.ReceiveMessageAsync());
            // The second receive reads the close frame and gives null. ForceDisconnect afterwards
            // must keep the close reason it stored.
            Assert.Null(await client.ReceiveMessageAsync());
            client.ForceDisconnect();

            Assert.False(client.IsConnected);
            Assert.Equal(WebSocketCloseStatus.PolicyViolation, client.LastCloseStatus);
            Assert.Equal("Device not registered", client.LastCloseDescription);
            // The id and token come from the FakeRegistration passed to the client, so these
            // assertions prove they reached the query and the Bearer header.
            Assert.Equal("dev-1", seenQuery);
            Assert.Equal("Bearer tok", seenAuth);
        }

        [Theory]
        [InlineData(200, true)]
        [InlineData(401, false)]
        public async Task RegisterDevice_TakesTheServerIdOrFallsBackToALocalOne(int status, bool fromServer)
        {
            string? posted = null;
            var (app, url) = await LoopbackHost.StartAsync(a => a.MapPost("/api/devices/register", async (HttpContext c) =>
            {
                posted = await new StreamReader(c.Request.Body).ReadToEndAsync();
                c.Response.StatusCode = status;
                // Both cases return the same body. With 401 the registration must ignore the
                // returned deviceId and fall back to a local id that starts with the machine name
                // and a dash.
                await c.Response.WriteAsync("{\"deviceId\":\"srv-1\",\"authToken\":\"a\"}");
            }));
            await using var _ = app;
            // ServerUrl is given in ws form, so the posted body is captured only if the
            // registration call still reaches this http route from it.
            var registration = new DeviceRegistration(NullLogger<DeviceRegistration>.Instance, LoopbackHost.Config(
                ("ServerUrl", url.Replace("http://", "ws://")), ("OrganizationId", "org"), ("RegistrationToken", "rt")));

            var id = await registration.RegisterDeviceAsync();

            Assert.Equal("rt", JObject.Parse(posted!)["registrationToken"]?.ToString());
            if (fromServer) Assert.Equal("srv-1", id);
            else Assert.StartsWith(Environment.MachineName + "-", id);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DownloadUpdate_KeepsThePackageOnlyWhenTheHashFileMatches(bool hashMatches)
        {
            const string version = "0.0.0-test";
            var package = Encoding.UTF8.GetBytes("package bytes");
            // On a mismatch the served hash is that of a single zero byte, which differs from the
            // package's hash.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(hashMatches ? package : new byte[1]));
            var (app, url) = await LoopbackHost.StartAsync(a =>
            {
                a.MapGet($"/updates/BelnoVio.{version}.zip", () => Results.Bytes(package));
                a.MapGet($"/updates/BelnoVio.{version}.sha256", () => hash);
            });
            await using var _ = app;
            // The test expects the package at this temp path. The finally deletes it in both
            // cases, and File.Delete does not throw when the file is absent.
            var path = Path.Combine(Path.GetTempPath(), $"BelnoVio.{version}.zip");
            using var update = new UpdateService(NullLogger<UpdateService>.Instance,
                LoopbackHost.Config(("UpdateUrl", url + "/updates")), new HttpClient(), new FakeRegistration());
            try
            {
                Assert.Equal(hashMatches, await update.DownloadUpdateAsync(version));
                Assert.Equal(hashMatches, File.Exists(path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public async Task TelemetryFlush_UploadsInOrderAndKeepsTheRestAfterAFailure()
        {
            var received = new List<string>();
            var fail = false;
            var (app, url) = await LoopbackHost.StartAsync(a => a.MapPost("/api/agent/findings", async (HttpContext c) =>
            {
                var kind = JObject.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())["kind"]!.ToString();
                // A 503 answers both the forced failure and a request without "Bearer tok", so an
                // upload without the token also counts as failed.
                if (fail || c.Request.Headers.Authorization != "Bearer tok") { c.Response.StatusCode = 503; return; }
                received.Add(kind);
            }));
            await using var _ = app;
            var config = LoopbackHost.Config(("UpdateUrl", url + "/updates"));

            fail = true;
            // Pending is the static queue's count, so the assertion of 2 below holds only if the
            // queue was empty when this test began.
            AgentTelemetry.Enqueue("a", new { });
            AgentTelemetry.Enqueue("b", new { });
            await AgentTelemetry.FlushAsync(config, new FakeRegistration(), null);
            Assert.Empty(received);
            Assert.Equal(2, AgentTelemetry.Pending);

            fail = false;
            // After the failed flush kept both entries, this flush must deliver them in enqueue
            // order and leave nothing pending.
            await AgentTelemetry.FlushAsync(config, new FakeRegistration(), null);
            Assert.Equal(new[] { "a", "b" }, received);
            Assert.Equal(0, AgentTelemetry.Pending);
        }
    }
}
