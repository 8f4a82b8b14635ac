using System.Drawing;
using System.Net.WebSockets;
using System.Threading.Channels;
using System.Windows.Forms;
using KioskViewer.Config;
using KioskViewer.Core;
using KioskViewer.Network;
using KioskViewer.Protocol;
using KioskViewer.Transport;
using Xunit;
using static KioskViewer.Tests.RelayStandIn;

namespace KioskViewer.Tests;

public class ViewerConnectionTests : IClassFixture<RelayStandIn>
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly RelayStandIn _relay;
    public ViewerConnectionTests(RelayStandIn relay) => _relay = relay;

    // The agent's side of pairing and authentication, with the password it holds.
    private static async Task<bool> AuthenticateAsync(IMessageChannel agent, string agentPassword)
    {
        Receive<PairAgentMsg>(await agent.ReceiveAsync(None), MessageType.PairAgent);
        var salt = PasswordHasher.NewSalt();
        var nonce = PasswordHasher.NewSalt();
        await agent.SendAsync(MessageType.AuthChallenge, new AuthChallengeMsg { Nonce = nonce, Salt = salt, Iterations = 1000 }, None);
        var response = Receive<AuthResponseMsg>(await agent.ReceiveAsync(None), MessageType.AuthResponse);
        bool ok = PasswordHasher.VerifyMac(PasswordHasher.DeriveKey(agentPassword, salt, 1000), nonce, response.Mac);
        await agent.SendAsync(MessageType.AuthResult, new AuthResultMsg { Ok = ok, Reason = ok ? "" : "mac" }, None);
        return ok;
    }

    [Fact]
    public async Task Viewer_connects_by_relay_and_its_client_decodes_acks_and_dispatches_what_the_agent_sends()
    {
        var agent = await _relay.RegisterAgentAsync("KV-AAAA-0001");
        var connecting = RelayViewerTransport.ConnectAsync(_relay.Url, "KV-AAAA-0001", "clave-buena", None);
        Assert.True(await AuthenticateAsync(agent, "clave-buena"));
        var channel = await connecting;

        // While paired, a second viewer is told the agent is busy.
        var busy = await Assert.ThrowsAnyAsync<Exception>(() => RelayViewerTransport.ConnectAsync(_relay.Url, "KV-AAAA-0001", "clave-buena", None));
        Assert.Contains("ocupado", busy.Message);

        var client = new ViewerClient(channel);
        var ready = new TaskCompletionSource<(int, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var decoded = new TaskCompletionSource<(int, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var windows = new TaskCompletionSource<WindowListMsg>(TaskCreationOptions.RunContinuationsAsynchronously);
        var action = new TaskCompletionSource<ActionResultMsg>(TaskCreationOptions.RunContinuationsAsynchronously);
        var disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.OnAgentReady += (w, h) => ready.TrySetResult((w, h));
        client.OnNv12Decoded += (_, w, h) => decoded.TrySetResult((w, h));
        client.OnWindowList += l => windows.TrySetResult(l);
        client.OnActionResult += r => action.TrySetResult(r);
        client.OnDisconnected += () => disconnected.TrySetResult(true);
        client.Start(None);

        await agent.SendAsync(MessageType.AgentReady, new AgentReadyMsg { ScreenWidth = 320, ScreenHeight = 240 }, None);
        Assert.Equal((320, 240), await ready.Task);

        using (var encoder = new H264Encoder(320, 240, 30, 1_000_000))
        using (var bmp = new Bitmap(320, 240))
        {
            encoder.Init();
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.SteelBlue);
            var unit = encoder.EncodeFrame(bmp)[0];
            await agent.SendAsync(MessageType.VideoFrame, new VideoFrameMsg
            {
                SequenceNumber = 7, Data = unit.Data, IsKeyframe = unit.IsKeyframe, Width = 320, Height = 240
            }, None);
        }
        Assert.Equal(7, Receive<FrameAckMsg>(await agent.ReceiveAsync(None), MessageType.FrameAck).SequenceNumber);
        Assert.Equal((320, 240), await decoded.Task);
        Assert.True(client.FrameSeen);

        await agent.SendAsync(MessageType.WindowListResponse, new WindowListMsg { Windows = { new WindowInfoMsg { Title = "Caja", Pid = 42 } } }, None);
        Assert.Equal("Caja", (await windows.Task).Windows.Single().Title);
        await agent.SendAsync(MessageType.ActionResult, new ActionResultMsg { Ok = false, Message = "protegido" }, None);
        Assert.Equal("protegido", (await action.Task).Message);

        await agent.SendAsync(MessageType.SessionEnd, new SessionEndMsg { Reason = "Otro viewer tomó el control." }, None);
        Assert.True(await disconnected.Task);
        Assert.Equal("Otro viewer tomó el control.", client.EndReason);
        await client.DisposeAsync();
        await agent.DisposeAsync();

        // A socket that fails under the send pump makes the next sends throw instead of queuing.
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(_relay.Url), None);
        var dead = new WsMessageChannel(ws);
        ws.Abort();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await Assert.ThrowsAsync<ChannelClosedException>(async () => { while (true) await dead.SendAsync(MessageType.FrameAck, new FrameAckMsg(), timeout.Token); });
    }

    [Fact]
    public async Task A_wrong_password_is_refused_and_an_unknown_id_is_offline()
    {
        var agent = await _relay.RegisterAgentAsync("KV-AAAA-0002");
        var connecting = RelayViewerTransport.ConnectAsync(_relay.Url, "KV-AAAA-0002", "otra", None);
        Assert.False(await AuthenticateAsync(agent, "clave-buena"));
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => connecting);
        Assert.Contains("incorrecta", refused.Message);
        await agent.DisposeAsync();

        var offline = await Assert.ThrowsAnyAsync<Exception>(() => RelayViewerTransport.ConnectAsync(_relay.Url, "KV-NADIE-0000", "x", None));
        Assert.Contains("no está conectado", offline.Message);
    }

    [Fact]
    public async Task Clipboard_text_goes_both_ways_without_echo()
    {
        var sent = new List<string>();
        using var sync = new ClipboardSync((type, msg) =>
        {
            if (msg is ClipboardTextMsg t) lock (sent) sent.Add(t.Text);
            return Task.CompletedTask;
        });

        sync.HandleIncoming(MessageType.ClipboardText, MessagePack.MessagePackSerializer.Serialize(new ClipboardTextMsg { Text = "desde el otro lado" }));
        WaitUntil(() => OnSta(Clipboard.GetText) == "desde el otro lado", TimeSpan.FromSeconds(10));

        OnSta(() => { Clipboard.SetText("copiado aqui"); return ""; });
        WaitUntil(() => { lock (sent) return sent.Contains("copiado aqui"); }, TimeSpan.FromSeconds(10));
        Thread.Sleep(1200);
        lock (sent) Assert.DoesNotContain("desde el otro lado", sent);
    }

    private static string OnSta(Func<string> f)
    {
        string r = "";
        var t = new Thread(() => r = f());
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        return r;
    }
}
