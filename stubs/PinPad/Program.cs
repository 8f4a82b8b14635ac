// STAND-IN: the IM30 PIN pad (a device). It answers the worker's IM30 driver over one end of a
// pseudo-terminal pair made with socat (the worker opens the other end as "COM<n>"). It is not a
// card terminal: every sale with a positive amount is approved with codes it makes up.
//   usage: dotnet run --project stubs/PinPad -- <pty path>
using System.Globalization;
using System.Text;

const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
var path = args.Length > 0 ? args[0] : throw new ArgumentException("usage: PinPad <pty path>");
using var port = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
Console.WriteLine($"[pinpad] listening on {path}");

var rnd = new Random();
var buf = new List<byte>();
string? lastSale = null;                       // último 0210 aprobado, para 0250 y 1200
var annulled = new HashSet<string>();
var one = new byte[1];
while (port.Read(one, 0, 1) == 1)
{
    byte b = one[0];
    if (buf.Count == 0 && b != STX) continue;   // ACK/NAK del driver a nuestras respuestas
    buf.Add(b);
    // Una trama termina con ETX y un byte de LRC.
    if (buf.Count < 3 || buf[^2] != ETX) continue;
    var frame = buf.ToArray();
    buf.Clear();
    var payload = Encoding.ASCII.GetString(frame, 1, frame.Length - 3);
    // El driver calcula su LRC sobre payload + ETX.
    byte lrc = ETX;
    foreach (var c in Encoding.ASCII.GetBytes(payload)) lrc ^= c;
    if (lrc != frame[^1]) { Send([NAK]); Console.WriteLine($"[pinpad] bad LRC: {payload}"); continue; }
    Console.WriteLine($"[pinpad] <- {payload}");
    var f = payload.Split('|');
    switch (f[0])
    {
        case "0100":
            Send([ACK]);
            break;
        case "0200":
        {
            Send([ACK]);
            foreach (var step in new[] { 78, 81, 82 })
            {
                Thread.Sleep(150);
                Send(Frame($"0900|{step}"));
            }
            int amount = int.Parse(f[1], CultureInfo.InvariantCulture);
            var ticket = f[2];
            var now = DateTime.Now;
            var auth = rnd.Next(100000, 999999).ToString(CultureInfo.InvariantCulture);
            var op = rnd.Next(1, 999999).ToString("000000", CultureInfo.InvariantCulture);
            var rc = amount > 0 ? "00" : "72";
            var voucher = string.Concat(new[]
            {
                "          COMPROBANTE DE VENTA", "           TARJETA DE DEBITO", "COMERCIO STAND-IN",
                "FECHA " + now.ToString("dd/MM/yy HH:mm:ss", CultureInfo.InvariantCulture),
                "TOTAL: $ " + amount.ToString(CultureInfo.InvariantCulture), "BOLETA: " + ticket,
                "NUMERO DE OPERACION: " + op, "CODIGO DE AUTORIZACION: " + auth,
            }.Select(l => l.PadRight(40)[..40]));
            var resp = string.Join("|", "0210", rc, "597000000001", "STANDIN1", ticket, auth, amount.ToString(CultureInfo.InvariantCulture),
                "4242", op, "DB", now.ToString("yyMMdd", CultureInfo.InvariantCulture), "        ********4242", "VI",
                now.ToString("ddMMyyyy", CultureInfo.InvariantCulture), now.ToString("HHmmss", CultureInfo.InvariantCulture), voucher);
            if (rc == "00") lastSale = resp;
            Thread.Sleep(150);
            Send(Frame(resp));
            break;
        }
        case "1200":
        {
            Send([ACK]);
            var op = f.Length > 1 ? f[1] : "";
            var sale = lastSale?.Split('|');
            string rc = sale == null || sale[8] != op ? "05" : annulled.Add(op) ? "00" : "04";
            Thread.Sleep(150);
            Send(Frame(string.Join("|", "1210", rc, "597000000001", "STANDIN1", rc == "00" ? sale![5] : "", op)));
            break;
        }
        case "0250":
            Send([ACK]);
            Thread.Sleep(100);
            Send(Frame(lastSale != null ? "0260" + lastSale[4..] : "0260|11"));
            break;
        default:
            Send([NAK]);
            break;
    }
}

// Lo que el driver verifica al recibir: XOR de STX + payload + ETX.
static byte[] Frame(string payload)
{
    var body = Encoding.ASCII.GetBytes(payload);
    var frame = new byte[body.Length + 3];
    frame[0] = STX;
    body.CopyTo(frame, 1);
    frame[^2] = ETX;
    byte lrc = 0;
    for (int i = 0; i < frame.Length - 1; i++) lrc ^= frame[i];
    frame[^1] = lrc;
    return frame;
}

void Send(byte[] data)
{
    port.Write(data, 0, data.Length);
    port.Flush();
    if (data.Length > 1) Console.WriteLine($"[pinpad] -> {Encoding.ASCII.GetString(data, 1, data.Length - 3)[..Math.Min(60, data.Length - 3)]}");
}
