using System.Globalization;
using System.Linq;
using System.Text;
using WorkerServiceTotem.Dtos;

namespace WorkerServiceTotem.Pos;

/// <summary>
/// Modo prueba: simula una venta Débito aprobada con una respuesta 0210 con el formato del pinpad
/// Transbank y un cuerpo de voucher de ejemplo, sin pasar por el terminal.
/// </summary>
public static class SaleCycleTestTransbankPinPadBuilder
{
    /// <summary>
    /// Toma la parte entera de DataVisor.Total (antes de la primera coma o punto), la deja normalizada
    /// en el visor y arma la respuesta aprobada. Devuelve null si el total no es un entero positivo.
    /// </summary>
    public static PinPadChileDto? TryBuildApproved(DataVisor? dataVisor)
    {
        if (dataVisor is null)
            return null;

        var amountRaw = (dataVisor.Total ?? "").Trim();
        if (!string.IsNullOrEmpty(amountRaw))
        {
            // Everything after the first comma or dot is discarded, so "1.500" becomes 1 and
            // "1500,00" becomes 1500.
            var sep = amountRaw.IndexOfAny([',', '.']);
            if (sep >= 0)
                amountRaw = amountRaw[..sep].Trim();
        }

        // An empty value, non-digits, zero or a negative total all yield null; no fake sale is
        // built for them.
        if (string.IsNullOrWhiteSpace(amountRaw) ||
            !long.TryParse(amountRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var milipesos) ||
            milipesos <= 0)
        {
            return null;
        }

        // Writes back to the caller's visor, so later code sees the normalized integer total.
        dataVisor.Total = milipesos.ToString(CultureInfo.InvariantCulture);

        var now = DateTime.Now;
        var shortId = Guid.NewGuid().ToString("N")[..8];
        // Clamps to int.MaxValue because the DTO field is an int while the parsed total is a long.
        var monto = milipesos > int.MaxValue ? int.MaxValue : (int)milipesos;
        var transaccion = "TEST-" + now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + shortId;
        var fechaDdMmYyyy = now.ToString("ddMMyyyy", CultureInfo.InvariantCulture);
        var horaHhMmSs = now.ToString("HHmmss", CultureInfo.InvariantCulture);
        var fechaContable = now.ToString("yyMMdd", CultureInfo.InvariantCulture);

        const string cuenta = "        ********3600";
        const string comprobante = "00000000000000000000";

        const string codigoComercio = "000000000000";
        // "TEST-" plus a 14-digit timestamp and a hex id always has at least 6 digits, so the last
        // six are normally taken.
        var fechaAuth6 = SixDigitPipeField(transaccion);
        const string ultimosCuatroTok = "3600";

        var cuerpoVoucher = BuildCuerpoVoucherComprobante(dataVisor.Total!, transaccion);

        // Field order follows the 0210 pipe layout; the date/time field uses the code's last six
        // digits and sits at index 5.
        var fields = new[]
        {
            "0210", "00", codigoComercio, "E1100214", comprobante, fechaAuth6, "000000002",
            ultimosCuatroTok, "000003", "DB", fechaContable,
            cuenta, "VI", fechaDdMmYyyy, horaHhMmSs,
            cuerpoVoucher
        };

        return new PinPadChileDto
        {
            response = string.Join("|", fields),
            estado = "Transacción Aprobada",
            codigo_autorizacion = transaccion,
            codigo_comercio = codigoComercio,
            comprobante = comprobante,
            cuenta = cuenta,
            fecha_contable = fechaContable,
            marca = "VI",
            tipo = "DB",
            monto = monto,
            fecha_tbk = fechaDdMmYyyy,
            hora_tbk = horaHhMmSs,
            transaccion = string.IsNullOrWhiteSpace(dataVisor.FacturaNo) ? "TEST-" + now.ToString("HHmmss", CultureInfo.InvariantCulture) : dataVisor.FacturaNo,
            ultimos_cuatro_digitos = "3600",
            transaccion_tbk = "000003",
            productos = dataVisor.CartDto
        };
    }

    /// <summary>Índice 5 del pipe 0210: últimos 6 dígitos del código, completados con 8 si faltan.</summary>
    private static string SixDigitPipeField(string codigoAuth)
    {
        var digits = new string((codigoAuth ?? "").Where(char.IsDigit).ToArray());
        // Fewer than 6 digits are padded with 8s, e.g. "12" becomes "128888".
        return digits.Length >= 6 ? digits[^6..] : (digits + "888888")[..6];
    }

    /// <summary>
    /// Cuerpo del voucher de ejemplo: líneas de 40 caracteres rellenadas con espacios,
    /// con la línea TOTAL alineada a la derecha.
    /// </summary>
    private static string BuildCuerpoVoucherComprobante(string totalStr, string codigoAuth)
    {
        var sb = new StringBuilder(2000);

        void Add40(string line)
        {
            line ??= string.Empty;
            // Long lines are truncated so every line stays exactly 40 characters wide in the
            // voucher.
            if (line.Length > 40)
                line = line[..40];
            sb.Append(line.PadRight(40));
        }

        var now = DateTime.Now;
        var fe = now.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
        var he = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

        Add40("          COMPROBANTE DE VENTA");
        Add40("           TARJETA DE DEBITO");
        Add40("       COMERCIO DEMO EJEMPLO");
        Add40("COMERCIO DE EJEMPLO SPA");
        Add40("         AVENIDA EJEMPLO 100");
        Add40("               760000000");
        Add40("                SANTIAGO");
        Add40("          000000000000-DEMO01");
        Add40("FECHA            HORA           TERMINAL");
        Add40(fe + "       " + he + "         SIA02356");
        Add40("FECHA CONTABLE                  00-00-00");
        Add40("NUMERO DE TARJETA   NUM DE CUENTA  MARCA");
        Add40("************0032      ********074   C-DB");
        Add40("VISA                      A0000000031010");
        // "TOTAL:" + importe alineado a la derecha dentro de la línea de 40.
        var tot = "TOTAL:";
        var totalLabel = "$ " + totalStr.Trim();
        var espTot = 40 - tot.Length;
        // Fits on one line: the label is placed at the right edge after "TOTAL:" with spaces
        // filling the gap.
        if (totalLabel.Length <= espTot)
            sb.Append(tot + new string(' ', espTot - totalLabel.Length) + totalLabel);
        else if (totalLabel.Length <= 40)
        {
            // monto mas ancho que las columnas restantes
            sb.Append(tot.PadRight(40));
            // When the label is wider than 34 characters, "TOTAL:" takes a line by itself and the
            // amount goes on the next line, right-aligned.
            sb.Append(totalLabel.PadLeft(40));
        }
        else
        {
            // monto mas largo que una linea: se parte en trozos de 40, el ultimo alineado a la derecha
            sb.Append(tot.PadRight(40));
            // Only the final piece is right-aligned, so the string keeps its 40-character line
            // grid.
            for (var i = 0; i < totalLabel.Length; i += 40)
            {
                var len = Math.Min(40, totalLabel.Length - i);
                var chunk = totalLabel.Substring(i, len);
                var isLast = i + len >= totalLabel.Length;
                sb.Append(isLast ? chunk.PadLeft(40) : chunk.PadRight(40));
            }
        }

        Add40("NUMERO DE BOLETA:             1711650296");
        Add40("NUMERO DE OPERACION:              000198");
        Add40("CODIGO DE AUTORIZACION:           000452");
        Add40("");
        Add40("         GRACIAS POR SU COMPRA  ");
        Add40(" ACEPTO PAGAR SEGUN CONTRATO CON EMISOR");

        return sb.ToString();
    }
}
