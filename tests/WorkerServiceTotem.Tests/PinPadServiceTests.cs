using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;
using WorkerServiceTotem.Dtos;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Pos;
using Xunit;

namespace WorkerServiceTotem.Tests;

/// <summary>The test plays the terminal on the far end of a socat pty pair (COM7 in the current directory).</summary>
public sealed class PinPadServiceTests : IDisposable
{
    private readonly Process _socat;
    private readonly FileStream _terminal;
    private readonly string _workDir = Directory.CreateTempSubdirectory().FullName;
    private readonly PinPadService _pos;

    public PinPadServiceTests()
    {
        var link = Path.Combine(Environment.CurrentDirectory, "COM7");
        var far = Path.Combine(_workDir, "terminal");
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={far}");
        CentreStandIn.WaitUntil(() => File.Exists(link) && File.Exists(far), TimeSpan.FromSeconds(10));
        _terminal = new FileStream(far, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        var opt = Options.Create(new AgentOptions { WorkDir = _workDir, PosComPort = 7, CentreBaseUrl = "http://127.0.0.1:1", ApiKey = "k" });
        _pos = new PinPadService(opt, new DeviceActivityTracker(), NullLogger<PinPadService>.Instance);
    }

    [Fact]
    public async Task A_declined_reply_gives_the_matching_estado()
    {
        var sale = _pos.SaleAsync(Sale("BO-DECLINE-000301", "990"), CancellationToken.None);
        Assert.StartsWith("0200|000000990|000301", ReadFrame(_terminal));
        Send([0x06]);
        Send(Frame("0210|54|597000000001|T1|000301||990"));
        var dto = await sale;
        Assert.Equal("Rechazado. iRetCode: 54", dto.estado);
        Assert.False(_pos.HasPendingUncertain);
    }

    [Fact]
    public async Task A_sale_left_unknown_stays_pending_until_the_last_sale_query_settles_it()
    {
        await LeaveUnknown("BO-UNKNOWN-000302", "1200");
        Assert.True(File.Exists(Path.Combine(_workDir, "pos", "venta-pendiente.json")));
        Send(Frame("0260|00|597000000001|T1|000302|123456|1200|4242|000777|DB"));
        var verdict = Verdict("BO-UNKNOWN-000302");
        Assert.Contains("\"Charged\":true", verdict);
        Assert.Contains("\"OperationNumber\":777", verdict);

        // Un 0260 con código distinto de 0 no prueba que no se cobró: queda no verificable.
        await LeaveUnknown("BO-UNKNOWN-000303", "1300");
        Send(Frame("0260|11"));
        verdict = Verdict("BO-UNKNOWN-000303");
        Assert.Contains("\"Charged\":false", verdict);
        Assert.Contains("\"Unverifiable\":true", verdict);
    }

    private async Task LeaveUnknown(string buyOrder, string total)
    {
        var req = Sale(buyOrder, total);
        req.ModoLocal = true;
        var sale = _pos.SaleAsync(req, CancellationToken.None);
        ReadFrame(_terminal);
        Send([0x06]);
        Send(Frame("0900|93"));     // el terminal cierra la venta y no manda el 0210
        Assert.Contains("iRetCode: 99", (await sale).estado);
        Assert.True(_pos.HasPendingUncertainFor(buyOrder));
        Assert.Equal("0250|", ReadFrame(_terminal));   // la verificación de fondo
        Send([0x06]);
    }

    private string Verdict(string buyOrder)
    {
        CentreStandIn.WaitUntil(() => !_pos.HasPendingUncertain, TimeSpan.FromSeconds(20));
        return File.ReadAllText(Path.Combine(_workDir, "local", "inciertos", buyOrder + ".veredicto.json"));
    }

    private static SaleRequest Sale(string buyOrder, string total) => new() { DataVisor = new DataVisor { FacturaNo = buyOrder, Total = total } };

    internal static string ReadFrame(Stream terminal)
    {
        var buf = new List<byte>();
        var one = new byte[1];
        while (terminal.Read(one, 0, 1) == 1)
        {
            if (buf.Count == 0 && one[0] != 0x02) continue;
            buf.Add(one[0]);
            if (buf.Count >= 3 && buf[^2] == 0x03) return Encoding.ASCII.GetString(buf.ToArray(), 1, buf.Count - 3);
        }
        throw new EndOfStreamException();
    }

    internal static byte[] Frame(string payload)
    {
        var f = new byte[payload.Length + 3];
        f[0] = 0x02;
        Encoding.ASCII.GetBytes(payload).CopyTo(f, 1);
        f[^2] = 0x03;
        for (int i = 0; i < f.Length - 1; i++) f[^1] ^= f[i];
        return f;
    }

    private void Send(byte[] data) { _terminal.Write(data); _terminal.Flush(); }

    public void Dispose()
    {
        _pos.Dispose();
        _terminal.Dispose();
        try { _socat.Kill(); } catch { }
    }
}
