using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using WorkerServiceTotem.Dtos;

namespace WorkerServiceTotem.Local;

/// <summary>Armado del texto de tickets del Local — sin I/O ni estado. Es lo que el centro NO puede
/// calcular (el cuerpo de <c>get_pos_doc_thermal_50mm</c> vive en el POS del cliente), por eso vive
/// acá y no compartido con el centro.</summary>
internal static class LocalTicketText
{
    /// <summary>
    /// Chilean culture uses "." as the thousands separator. TruncDec relies on it both when parsing
    /// and when formatting.
    /// </summary>
    private static readonly CultureInfo EsCl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Ticket de canje: uno o muchos ítems canjeados en la misma venta.
    /// Cada ítem: nombre en negrita, descripción (si la trae), <c>$precio xqty</c> en negrita y una
    /// línea en blanco. Los ítems de extra 2/3 no se imprimen.</summary>
    public static string BuildTicketsFirstText(
        IEnumerable<CartDto> cart, string moneda, string footerUrl)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[[TICKET_CANJE_V1]]");
        AppendHeader(sb);
        // The blank lines and the 48-column centring assume the printer's fixed-width line.
        // Changing them shifts the ticket layout.
        sb.AppendLine(""); // blank
        sb.AppendLine(""); // blank

        var m = (moneda ?? "").Trim();
        foreach (var item in cart)
        {
            if (item == null) continue;
            // Items marked extra 2 or 3 are skipped entirely, with no name, price or blank line.
            if (IsExtraNonPrintable(item)) continue;

            var name = item.name ?? "";
            var priceReal = TruncDec(item.price);
            // A quantity of zero or less prints as x1.
            var qty = item.quantity < 1 ? 1 : item.quantity;

            // [[DW]][[/DW]] = negrita tamaño normal.
            if (!string.IsNullOrEmpty(name))
            {
                sb.AppendLine("[[DW]]");
                sb.AppendLine(name);
                sb.AppendLine("[[/DW]]");
            }

            // Descripción del combo (si la trae). Sin ella el ticket se ve como antes — no rompe.
            AppendDescripcion(sb, item.summary);

            sb.AppendLine("[[DW]]");
            // The currency is printed directly before the amount with no space. For example "$"
            // and "12.345" print as "$12.345 x2".
            sb.AppendLine(m + priceReal + " x" + qty.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("[[/DW]]");

            sb.AppendLine(""); // blank
        }
        sb.AppendLine(""); // blank
        sb.AppendLine(""); // blank
        AppendFooter(sb, footerUrl);
        sb.AppendLine(""); // termina con newline
        return sb.ToString();
    }

    /// <summary>Ticket de canje unitario: el nombre y la descripción de un solo ítem, sin precio.</summary>
    public static string BuildTicketCanjeUnitText(
        string nombre, string descripcion, string footerUrl)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[[TICKET_CANJE_V1]]");
        AppendHeader(sb);
        sb.AppendLine(""); // blank
        sb.AppendLine(""); // blank
        sb.AppendLine("[[DW]]");
        sb.AppendLine("  " + nombre);
        sb.AppendLine("[[/DW]]");
        AppendDescripcion(sb, descripcion);
        sb.AppendLine(""); // blank
        sb.AppendLine(""); // blank
        AppendFooter(sb, footerUrl);
        sb.AppendLine(""); // termina con newline
        return sb.ToString();
    }

    /// <summary><c>true</c> si la respuesta del centro ya trae el cuerpo del voucher (fila sintética
    /// del pre-cobro, terminal sin logcomerciante) — en ese caso no se le pide <c>get-pos-doc</c>.</summary>
    public static bool HasVoucherBody(string response)
    {
        var parts = (response ?? "").Split('|');
        // Segment 15 is the sixteenth field split on '|'. A body made only of whitespace counts as
        // absent here, while BuildVoucherText only rejects an empty one.
        return parts.Length > 15 && !string.IsNullOrWhiteSpace(parts[15]);
    }

    /// <summary>Formatea el cuerpo (seg. 15) del voucher de la venta, igual que
    /// <c>get_pos_doc_thermal_50mm</c> del POS del cliente: chunks de 40 chars a 4 espacios de
    /// sangrado, "TOTAL:" de ancho fijo, y "Copia Cliente" centrado.</summary>
    public static string BuildVoucherText(string response)
    {
        var parts = response.Split('|');
        if (parts.Length <= 15 || string.IsNullOrEmpty(parts[15]))
            throw new InvalidOperationException(
                "Formato de voucher inválido: no existe segmento 15 para el cuerpo del comprobante.");
        var body = parts[15];

        var sb = new StringBuilder();
        for (var pos = 0; pos < body.Length; pos += 40)
        {
            // Example: a 95-character body becomes chunks of 40, 40 and 15.
            var chunkSize = body.Length - pos >= 40 ? 40 : body.Length - pos;
            var line = body.Substring(pos, chunkSize);
            if (line.Length >= 6 && line.Substring(0, 6) == "TOTAL:")
            {
                // Longest patterns go first. Otherwise "$0" would replace part of "$000.000.00"
                // before the longer pattern could match. Each replacement keeps the same length,
                // so the TOTAL line keeps its width.
                line = line
                    .Replace("$000.000.00", "$          ")
                    .Replace("$000.000.0", "$         ")
                    .Replace("$000.000.", "$        ")
                    .Replace("$000.00", "$      ")
                    .Replace("$000.0", "$     ")
                    .Replace("$000.", "$    ")
                    .Replace("$00", "$  ")
                    .Replace("$0", "$ ");
            }
            sb.AppendLine("    " + line);
        }
        sb.AppendLine(Center("Copia Cliente", 48));
        sb.AppendLine(""); // blank
        sb.AppendLine(""); // blank
        return sb.ToString();
    }

    /// <summary>Si true, el ítem no se imprime en el ticket de este flujo (<c>extra</c> 2/3).</summary>
    public static bool IsExtraNonPrintable(CartDto it) => it.extra == 2 || it.extra == 3;

    /// <summary>La descripción envuelta al ancho del ticket, con el mismo sangrado de 2 espacios que
    /// el nombre/el precio y una línea en blanco antes.</summary>
    private static void AppendDescripcion(StringBuilder sb, string? descripcion)
    {
        var d = (descripcion ?? "").Trim();
        if (d.Length == 0) return;
        sb.AppendLine(""); // blank
        // 46 columns of text plus the 2-space indent fills the 48-column line.
        foreach (var w in WrapLines(d, 46)) sb.AppendLine("  " + w);
    }

    /// <summary>Envuelve por palabras a <c>width</c> caracteres por línea; una palabra más larga que el ancho va sola en su línea.</summary>
    private static System.Collections.Generic.IEnumerable<string> WrapLines(string text, int width)
    {
        var actual = new StringBuilder();
        foreach (var palabra in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // A single word longer than the width is never split. It goes on a line of its own and
            // overflows that line.
            if (actual.Length > 0 && actual.Length + 1 + palabra.Length > width)
            {
                yield return actual.ToString();
                actual.Clear();
            }
            if (actual.Length > 0) actual.Append(' ');
            actual.Append(palabra);
        }
        if (actual.Length > 0) yield return actual.ToString();
    }

    private static void AppendHeader(StringBuilder sb)
    {
        // El [[NOW_FECHA]]/[[NOW_HORA]] se resuelven al IMPRIMIR, no al armar el ticket.
        sb.AppendLine("");
        sb.AppendLine("FECHA: [[NOW_FECHA]]                 HORA: [[NOW_HORA]]");
        sb.AppendLine("");
        sb.AppendLine("                TICKET DE CANJE");
    }

    private static void AppendFooter(StringBuilder sb, string footerUrl)
    {
        sb.AppendLine("   Ticket valido solo para la fecha indicada.");
        sb.AppendLine(Center(footerUrl, 48));
    }

    private static string Center(string text, int totalWidth)
    {
        // Text that is empty or at least as wide as the line is returned as is, with no padding.
        // Null becomes "".
        if (string.IsNullOrEmpty(text) || text.Length >= totalWidth) return text ?? "";
        var padding = (totalWidth - text.Length) / 2;
        return new string(' ', padding > 0 ? padding : 0) + text;
    }

    /// <summary>Reproduce el formato que usa el POS Android:
    /// <c>(int) value.split('.')[0]</c> + <c>DecimalFormat("###,###")</c>
    /// con locale `es-CL`. Devuelve la versión con separador de miles.</summary>
    private static string TruncDec(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "0";
        var i = value.IndexOf('.');
        // A value with no '.' is a whole number and gets the same thousands separators.
        if (i < 0) i = value.Length;
        try
        {
            // Only the part before the '.' is used, so decimals are cut off, not rounded. Example:
            // "12345.99" gives "12.345". Unparsable input is returned unchanged.
            var truncated = Convert.ToDecimal(value.Substring(0, i), EsCl);
            return truncated.ToString("N0", EsCl);
        }
        catch
        {
            return value;
        }
    }

}
