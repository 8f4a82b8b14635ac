using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace WorkerServiceTotem.Tests;

[Collection("worker")]
public class WorkerJobsTests(WorkerHost w)
{
    [Fact]
    public void Identity_alive_and_version_answer_with_this_machines_values()
    {
        var ident = w.Get("/identity")["identity"]!;
        var alive = w.Get("/alive");
        Assert.Equal(File.ReadAllText(Path.Combine(w.WorkDir, "device.id")).Trim(), alive["deviceId"]!.ToString());
        Assert.Equal(alive["mac"]!.ToString(), ident["mac"]!.ToString());
        Assert.Equal(Environment.MachineName, ident["machineName"]!.ToString());
        Assert.False(string.IsNullOrEmpty(w.Get("/version")["version"]!.ToString()));
    }

    [Fact]
    public void Sale_on_the_pin_pad_then_its_refund()
    {
        var sale = w.Post("/pos/sale", new { dataVisor = new { Total = "1500", FacturaNo = "BO-TEST-000101" } });
        Assert.True(sale["ok"]!.GetValue<bool>(), sale.ToJsonString());
        var tx = sale["tx"]!;
        Assert.Equal(1500, tx["monto"]!.GetValue<int>());
        Assert.Equal("BO-TEST-000101", tx["transaccion"]!.ToString());
        Assert.Contains("TOTAL: $ 1500", tx["response"]!.ToString().Split('|')[15]);

        var refund = w.Post("/pos/refund", new { operation = int.Parse(tx["transaccion_tbk"]!.ToString()) });
        Assert.Equal("Anulación aprobada", refund["tx"]!["estado"]!.ToString());
        var again = w.Post("/pos/refund", new { operation = int.Parse(tx["transaccion_tbk"]!.ToString()) });
        Assert.False(again["ok"]!.GetValue<bool>());
        Assert.Contains("iRetCode: 04", again["tx"]!["estado"]!.ToString());
    }

    [Fact]
    public void Pin_pad_connection_test_and_sales_refused_before_reaching_the_terminal()
    {
        Assert.True(w.Post("/pos/test", new { })["tx"]!["ok"]!.GetValue<bool>());
        var noOrder = w.Post("/pos/sale", new { dataVisor = new { Total = "100" } });
        Assert.Equal(-1, noOrder["tx"]!["iret_code"]!.GetValue<int>());
        var zero = w.Post("/pos/sale", new { dataVisor = new { Total = "0", FacturaNo = "BO-TEST-000102" } });
        Assert.Equal(72, zero["tx"]!["iret_code"]!.GetValue<int>());
    }

    [Fact]
    public void Ticket_is_printed_through_the_spooler_and_the_printer_reports_ok()
    {
        Assert.Contains("ESCPOS-StandIn", w.Get("/printer/list")["printers"]!.AsArray().Select(p => p!.ToString()));
        Assert.True(w.Post("/printer/status", new { })["ok"]!.GetValue<bool>());
        var before = Directory.Exists(w.JobsDir) ? Directory.GetFiles(w.JobsDir).Length : 0;

        var res = w.Post("/printer/print", new { printText = "Entrada general\nFila 7 asiento 12\n" });
        Assert.True(res["ok"]!.GetValue<bool>(), res.ToJsonString());
        var job = Directory.GetFiles(w.JobsDir).OrderBy(File.GetLastWriteTimeUtc).Last();
        Assert.Equal(before + 1, Directory.GetFiles(w.JobsDir).Length);
        var bytes = File.ReadAllBytes(job);
        Assert.Contains("Fila 7 asiento 12", Encoding.ASCII.GetString(bytes));
        Assert.Equal(new byte[] { 0x1D, 0x56 }, bytes[^4..^2]);   // GS V: corte

        var seen = Directory.GetFiles(w.JobsDir).ToHashSet();
        Assert.True(w.Post("/printer/print", new { printText = "[[TICKET_EVENTO_V1]]\nConcierto\n[[QR]]https://qr.example/t/42[[/QR]]\n" })["ok"]!.GetValue<bool>());
        Assert.Contains(Directory.GetFiles(w.JobsDir).Where(f => !seen.Contains(f)),
            f => Convert.ToHexString(File.ReadAllBytes(f)).Contains("1D7630"));   // GS v 0: QR en raster

        var unknown = w.Post("/printer/print", new { usbPrinterName = "NoSuchPrinter", printText = "x" });
        Assert.Contains("no está instalada", unknown["message"]!.ToString());
    }

    [Fact]
    public void Tunnel_commands_come_back_and_a_repeated_money_command_runs_once()
    {
        var id = Guid.NewGuid().ToString();
        var payload = new { dataVisor = new { Total = "700", FacturaNo = "BO-TUNNEL-000201" } };
        var first = w.Command("pos.sale", payload, id);
        var second = w.Command("pos.sale", payload, id);
        Assert.True(first["ok"]!.GetValue<bool>(), first.ToJsonString());
        Assert.Equal(first["result"]!.ToJsonString(), second["result"]!.ToJsonString());
        Assert.Single(w.PinPadLog, l => l.Contains("<- 0200|000000700|000201"));

        var unknown = w.Command("no.such.command");
        Assert.False(unknown["ok"]!.GetValue<bool>());
        Assert.Contains("no.such.command", unknown["error"]!.ToString());

        var diag = w.Command("net.diagnose")["result"]!;
        Assert.Equal(200, diag["http"]!["status"]!.GetValue<int>());
        Assert.Contains("127.0.0.1", diag["dns"]!["addresses"]!.ToJsonString());

        var speed = w.Command("net.speedtest", new { bytes = 100_000 });
        Assert.Equal(100_000, speed["result"]!["totalBytes"]!.GetValue<long>());
    }

    [Fact]
    public void Update_order_with_a_wrong_hash_is_refused_and_a_good_one_reaches_apply_update()
    {
        var msi = new ByteArrayContent(System.Security.Cryptography.RandomNumberGenerator.GetBytes(200_000));
        string Push(string query) => System.Text.Json.Nodes.JsonNode.Parse(w.Http.PostAsync(w.Centre.BaseUrl + "/control/update?" + query, msi).Result
            .Content.ReadAsStringAsync().Result)!["orderId"]!.ToString();
        string Outcome(string order)
        {
            System.Text.Json.Nodes.JsonNode? r = null;
            CentreStandIn.WaitUntil(() => (r = w.Centre.Reports("report").FirstOrDefault(x => x!["data"]!["orderId"]!.ToString() == order)) != null, TimeSpan.FromSeconds(60));
            return r!["data"]!["outcome"] + " " + r["data"]!["detail"];
        }

        Assert.Equal("failed exitCode=1603 duration=4200ms error=msiexec 1603", Outcome("order-before-restart"));
        Assert.False(File.Exists(new WorkerServiceTotem.Update.UpdateResultStore(w.WorkDir).Path));
        Assert.Contains("failed SHA-256 no coincide", Outcome(Push("version=7.0.0&sha256=00")));
        var good = Push("version=7.0.1");
        var outcome = Outcome(good);
        Assert.StartsWith("failed", outcome);
        Assert.Contains("msiexec", outcome);
        var states = w.Centre.Reports("progress").Where(x => x!["data"]!["orderId"]!.ToString() == good).Select(x => x!["data"]!["state"]!.ToString()).ToList();
        Assert.Contains("Verified", states);
        Assert.Contains("Installing", states);
    }

    [Fact]
    public void Local_mode_copy_switch_sale_print_and_sync()
    {
        // La copia del stand-in, marcada, con una imagen cuya primera descarga falla: se omite y
        // la revisión siguiente la vuelve a pedir.
        var src = Path.Combine(CentreStandIn.RepoRoot, "stubs/CentreServer/local-copy");
        var copy = Directory.CreateTempSubdirectory("copy-").FullName;
        foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(copy, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        File.AppendAllText(Path.Combine(copy, "visor"), "<!-- copia de prueba -->");
        Directory.CreateDirectory(Path.Combine(copy, "img"));
        File.WriteAllBytes(Path.Combine(copy, "img", "logo.png"), [0x89, 0x50, 0x4E, 0x47]);
        w.Post($"/control/local-copy?dir={copy}", new { }, w.Centre.BaseUrl);
        w.Post("/control/fail-file?ruta=/img/logo.png", new { }, w.Centre.BaseUrl);
        w.Command("local.refresh", wait: 1);   // local.refresh no devuelve CommandResult
        CentreStandIn.WaitUntil(() => w.Http.GetStringAsync(w.BaseUrl + "/visor").Result.Contains("copia de prueba"), TimeSpan.FromSeconds(30));
        w.Command("local.refresh", wait: 1);
        CentreStandIn.WaitUntil(() => w.Http.GetAsync(w.BaseUrl + "/img/logo.png").Result.IsSuccessStatusCode, TimeSpan.FromSeconds(30));
        Assert.True(w.Get("/kiosk/modo")["modo"]!["packageOk"]!.GetValue<bool>());
        Assert.Contains("modo local", w.Http.GetStringAsync(w.BaseUrl + "/visor").Result);
        Assert.Contains("Entrada general", w.Http.PostAsync(w.BaseUrl + "/api/v1/totem/catalog", null).Result.Content.ReadAsStringAsync().Result);

        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("kc-local-act:2468"))).ToLowerInvariant();
        Assert.True(w.Post("/kiosk/activation-hash", new { hash, len = 4 })["ok"]!.GetValue<bool>());
        Assert.Equal("codigo_incorrecto", w.Post("/kiosk/modo", new { modo = "local", codigo = "1357" })["motivo"]!.ToString());
        Assert.EndsWith("/visor", w.Post("/kiosk/modo", new { modo = "local", codigo = "2468" })["modo"]!["urlInicioKiosco"]!.ToString());

        w.Post("/control/refuse-sale?buyOrder=LOCAL-TEST-000402", new { }, w.Centre.BaseUrl);
        object Sale(string bo, int amount, object[] items) => new { buyOrder = bo, amount, medioPago = "TransBank", items };
        var ok = w.Post("/api/v1/totem/sale/execute", Sale("LOCAL-TEST-000401", 3900,
            [new { id = "101", extra = 0, price = "1500", quantity = 2 }, new { id = "102", extra = 0, price = "900", quantity = 1 }]));
        Assert.True(ok["success"]!.GetValue<bool>(), ok.ToJsonString());
        Assert.True(w.Post("/api/v1/totem/sale/execute", Sale("LOCAL-TEST-000402", 2000, [new { id = "201", extra = 1, price = "2000", quantity = 1 }]))["success"]!.GetValue<bool>());
        var mismatch = w.Post("/api/v1/totem/sale/execute", Sale("LOCAL-TEST-000403", 100, [new { id = "101", extra = 0, price = "1500", quantity = 1 }]));
        Assert.Equal("amount_mismatch", mismatch["message"]!.ToString());

        Assert.True(w.Get("/api/v1/totem/sale/verdict?buyOrder=LOCAL-TEST-000401")["charged"]!.GetValue<bool>());
        Assert.True(w.Get("/api/v1/totem/sale/print-status?buyOrder=LOCAL-TEST-000401")["ticketOk"]!.GetValue<bool>());
        CentreStandIn.WaitUntil(() => w.Centre.Reports("local-sales").Any(r => r!["data"]!["BuyOrder"]!.ToString() == "LOCAL-TEST-000401")
            && File.Exists(Path.Combine(w.WorkDir, "local", "ventas", "apartadas", "LOCAL-TEST-000402.json")), TimeSpan.FromSeconds(90));
        Assert.Single(w.PinPadLog, l => l.Contains("<- 0200|000003900"));

        // Un cobro incierto que la Última Venta da por no cobrado se reintenta y se cobra: el
        // veredicto es el del reintento. La copia pone el PinPad en COM8, que juega la prueba.
        var cfgPath = Path.Combine(copy, "kc-local", "config.json");
        var cfg = JsonNode.Parse(File.ReadAllText(cfgPath))!;
        cfg["pos"] = new JsonObject { ["comPort"] = 8 };
        File.WriteAllText(cfgPath, cfg.ToJsonString());
        var version = w.Get("/kiosk/modo")["modo"]!["packageVersion"]!.ToString();
        w.Command("local.refresh", wait: 1);
        CentreStandIn.WaitUntil(() => w.Get("/kiosk/modo")["modo"]!["packageVersion"]!.ToString() != version, TimeSpan.FromSeconds(30));
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={w.Dir}/COM8 pty,raw,echo=0,link={w.Dir}/terminal8")!;
        CentreStandIn.WaitUntil(() => File.Exists(Path.Combine(w.Dir, "terminal8")), TimeSpan.FromSeconds(10));
        using var terminal = new FileStream(Path.Combine(w.Dir, "terminal8"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        void Answer(string frame) { terminal.Write([0x06]); terminal.Write(PinPadServiceTests.Frame(frame)); terminal.Flush(); }
        JsonNode Execute(string reply)
        {
            var resp = w.Http.PostAsJsonAsync(w.BaseUrl + "/api/v1/totem/sale/execute", Sale("LOCAL-TEST-000404", 1500, [new { id = "101", extra = 0, price = "1500", quantity = 1 }]));
            Assert.StartsWith("0200|000001500|000404", PinPadServiceTests.ReadFrame(terminal));
            Answer(reply);
            return JsonNode.Parse(resp.Result.Content.ReadAsStringAsync().Result)!;
        }
        JsonNode Verdict() => w.Get("/api/v1/totem/sale/verdict?buyOrder=LOCAL-TEST-000404&v=2");

        Assert.False(Execute("0900|93")["success"]!.GetValue<bool>());   // sin 0210
        Assert.Equal("0250|", PinPadServiceTests.ReadFrame(terminal));
        Answer("0260|00|597000000001|T1|000999|123456|700|4242|000777|DB");   // la última venta es otra
        CentreStandIn.WaitUntil(() => !Verdict()["inconcluyente"]!.GetValue<bool>(), TimeSpan.FromSeconds(30));
        Assert.False(Verdict()["charged"]!.GetValue<bool>());
        Assert.True(Execute("0210|00|597000000001|T1|000404|123456|1500|4242|000778|DB")["success"]!.GetValue<bool>());
        Assert.True(Verdict()["charged"]!.GetValue<bool>());
        socat.Kill();
    }

    [Fact]
    public void Live_network_monitor_reports_until_stopped()
    {
        w.Post("/control/live-net/start", new { }, w.Centre.BaseUrl);
        CentreStandIn.WaitUntil(() => w.Centre.Reports("net-live").Count >= 2, TimeSpan.FromSeconds(20));
        w.Post("/control/live-net/stop", new { }, w.Centre.BaseUrl);
        Thread.Sleep(1000);
        var n = w.Centre.Reports("net-live").Count;
        Thread.Sleep(4500);
        Assert.Equal(n, w.Centre.Reports("net-live").Count);
        Assert.NotNull(w.Centre.Reports("net-live")[0]!["data"]!["snapshot"]);
    }
}
