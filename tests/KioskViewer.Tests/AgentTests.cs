using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using KioskViewer.Core;
using KioskViewer.Network;
using KioskViewer.Protocol;
using KioskViewer.Transport;
using Xunit;
using static KioskViewer.Tests.RelayStandIn;

namespace KioskViewer.Tests;

public class AgentTests : IClassFixture<RelayStandIn>
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly RelayStandIn _relay;
    public AgentTests(RelayStandIn relay) => _relay = relay;

    private static Process Start(string file, string args) =>
        Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })!;

    [Fact]
    public async Task Agent_authenticates_streams_its_screen_kills_processes_and_sends_ctrl_alt_del_to_the_worker()
    {
        // Where the worker's /screenshare/sas would be.
        int workerPort = FreePort();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{workerPort}/");
        http.Start();
        var sas = http.GetContextAsync();

        var exe = Path.Combine(RepoRoot, "KioskViewer/bin/Debug/net48/KioskViewer.exe");
        var agent = Start("mono", $"\"{exe}\" --agent --id KV-TEST-AGNT --relay {_relay.Url} --password clave-agente --sas-token TOKEN-1 --worker-port {workerPort}");
        try
        {
            IMessageChannel? channel = null;
            var wrong = await Assert.ThrowsAnyAsync<Exception>(async () =>
            {
                // Until the agent has registered, the relay says it is offline.
                while (true)
                {
                    try { channel = await RelayViewerTransport.ConnectAsync(_relay.Url, "KV-TEST-AGNT", "otra-clave", None); return; }
                    catch (Exception ex) when (ex.Message.Contains("no está conectado")) { await Task.Delay(300); }
                }
            });
            Assert.Contains("incorrecta", wrong.Message);

            // LAN (por IP), as ViewerForm connects: TCP straight to the agent's port, no password.
            var tcp = new TcpClient { NoDelay = true };
            await tcp.ConnectAsync("127.0.0.1", StreamMessageChannel.LanPort);
            await using (var lan = new StreamMessageChannel(tcp.GetStream(), tcp))
            {
                await lan.SendAsync(MessageType.StartCapture, new StartCaptureMsg { SessionToken = "lan" }, None);
                Assert.True(Receive<AgentReadyMsg>(await lan.ReceiveAsync(None), MessageType.AgentReady).ScreenWidth > 0);
                // The agent closes the link once the session is over, and is free again.
                await lan.SendAsync(MessageType.SessionEnd, new SessionEndMsg(), None);
                await Assert.ThrowsAnyAsync<Exception>(async () => { while (true) await lan.ReceiveAsync(None); });
            }

            // The agent registers again after the refused viewer.
            WaitUntil(() => (channel = RelayViewerTransport.ConnectAsync(_relay.Url, "KV-TEST-AGNT", "clave-agente", None).Result) != null, TimeSpan.FromSeconds(30));
            var client = new ViewerClient(channel!);
            var ready = new TaskCompletionSource<(int W, int H)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var results = new System.Collections.Concurrent.BlockingCollection<ActionResultMsg>();
            int frames = 0;
            (int W, int H) frameSize = default;
            client.OnAgentReady += (w, h) => ready.TrySetResult((w, h));
            client.OnNv12Decoded += (nv12, w, h) => { frameSize = (w, h); Interlocked.Increment(ref frames); };
            client.OnActionResult += results.Add;
            client.Start(None);

            await client.SendCommandAsync(MessageType.StartCapture, new StartCaptureMsg { SessionToken = "s1", TargetFpsIdle = 20, TargetFpsActive = 20 });
            var screen = await ready.Task;
            Assert.True(screen.W > 0 && screen.H > 0);
            // More frames than the agent's in-flight window: only the viewer's acks let them through.
            WaitUntil(() => frames >= 8, TimeSpan.FromSeconds(40));
            Assert.Equal((screen.W & ~1, screen.H & ~1), frameSize);

            var victim = Start("sleep", "60");
            await client.SendCommandAsync(MessageType.KillProcess, new KillProcessMsg { Pid = victim.Id });
            Assert.True(results.Take(new CancellationTokenSource(10000).Token).Ok);
            Assert.True(victim.WaitForExit(5000));

            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "kv-protegido")).FullName;
            File.Copy("/bin/sleep", Path.Combine(dir, "svchost"), true);
            using var guarded = Start(Path.Combine(dir, "svchost"), "60");
            // Right after the fork the child still carries the test host's name.
            WaitUntil(() => Process.GetProcessById(guarded.Id).ProcessName == "svchost", TimeSpan.FromSeconds(10));
            await client.SendCommandAsync(MessageType.KillProcess, new KillProcessMsg { Pid = guarded.Id });
            var refused = results.Take(new CancellationTokenSource(10000).Token);
            Assert.False(refused.Ok);
            Assert.Contains("protegido", refused.Message);
            guarded.Kill();

            await client.SendCommandAsync(MessageType.KeyCombo, new KeyComboMsg { Combo = "ctrl+alt+del" });
            Assert.True(sas.Wait(10000));
            var ctx = sas.Result;
            Assert.Equal("/screenshare/sas", ctx.Request.Url.AbsolutePath);
            Assert.Equal("POST", ctx.Request.HttpMethod);
            Assert.Equal("TOKEN-1", ctx.Request.Headers["X-Screenshare-Token"]);
            ctx.Response.Close();
            await client.DisposeAsync();

            // The stored identity, unreadable for a moment: loading throws instead of replacing it.
            var stored = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KioskViewer", "agent.json");
            using (new FileStream(stored, FileMode.Open, FileAccess.Read, FileShare.Write))
                Assert.Throws<IOException>(() => KioskViewer.Config.SettingsStore.LoadOrCreateAgent());
        }
        finally
        {
            try { agent.Kill(); } catch { }
            http.Stop();
        }
    }

    /// <summary>Encodes every frame as one unit and counts keyframe requests.</summary>
    private sealed class CountingEncoder : IVideoEncoder
    {
        public int KeyframeRequests;
        public int Width => 64;
        public int Height => 48;
        public void Init() { }
        public List<EncodedUnit> EncodeFrame(Bitmap frame, bool forceKeyframe = false) => new() { new EncodedUnit(new byte[16], false) };
        public void RequestKeyframe() => Interlocked.Increment(ref KeyframeRequests);
        public void Dispose() { }
    }

    [Fact]
    public async Task Streamer_purges_an_unread_backlog_and_asks_for_a_keyframe()
    {
        var encoder = new CountingEncoder();
        using var streamer = new ScreenStreamer((w, h) => encoder);
        streamer.SetTargetFps(120, 120);
        using var cts = new CancellationTokenSource();
        var loop = streamer.RunProcessingLoopAsync(cts.Token);
        // Nobody reads the output, as with a link slower than the encoder.
        for (int i = 0; i < 60 && encoder.KeyframeRequests == 0; i++)
        {
            streamer.EnqueueRawFrame(new Bitmap(64, 48));
            await Task.Delay(20);
        }
        cts.Cancel();
        await loop;
        Assert.True(encoder.KeyframeRequests > 0);
    }
}
