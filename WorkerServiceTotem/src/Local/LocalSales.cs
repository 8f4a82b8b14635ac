/*
 * Turns a POS result into a local sale outcome and a reason code, and defines the plain data
 * shapes for local sales: the execute request body, the sale record with its POS result, printing
 * progress and step times, a wrapper that adds a printing flag and a reason, and the records for
 * an uncertain charge and its verdict. LocalSaleDesenlace.De is the only logic; everything else is
 * data that is serialized as it stands.
 */
using System.Security.Cryptography;
using WorkerServiceTotem.Dtos;
using WorkerServiceTotem.Infrastructure;
using WorkerServiceTotem.Pos;

namespace WorkerServiceTotem.Local;

// Desenlace de un cobro en modo local a partir del resultado del POS.
internal static class LocalSaleDesenlace
{
    /// <summary>
    /// These are the four outcome values that De can put in Status.
    /// </summary>
    public const string Aprobado = "aprobado";
    public const string Verificar = "verificar";
    public const string NoEnviado = "no_enviado";
    public const string Fallido = "fallido";

    /// <summary>
    /// These are the reason codes De can put in Code; Code is null when the outcome needs no
    /// further detail.
    /// </summary>
    public const string CodPagoAnteriorEnVerificacion = "pago_anterior_en_verificacion";
    public const string CodTerminalActualizando = "terminal_actualizando";
    public const string CodTerminalReiniciando = "terminal_reiniciando";
    public const string CodTransaccionDuplicada = "transaccion_duplicada";
    public const string CodPagoSinConfirmar = "pago_sin_confirmar";

    /// <summary>
    /// When ok is true the sale is approved whatever estado says. Otherwise the checks run in
    /// order: uncertain first, then not sent, then duplicate, and anything else is a rejection.
    /// Text that matches more than one group gets the earlier outcome.
    /// </summary>
    public static (string Status, string? Code) De(bool ok, string? estado, bool reproducido)
    {
        if (ok)
        {
            return (Aprobado, null);
        }

        // A null estado becomes "", which matches no pattern, so ok=false with estado=null gives
        // (Fallido, null).
        var texto = (estado ?? "").Trim();

        // Respuesta no garantizada (iRetCode 99 salvo sin acceso al pinpad, timeout o texto
        // indeterminado): el cobro pudo haberse hecho y hay que verificarlo.
        bool inseguro = texto.IndexOf("iRetCode: 99", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        texto.IndexOf("Sin Acceso al Pinpad", StringComparison.OrdinalIgnoreCase) < 0;
        // "indeterminado" is matched anywhere in the text and in any case.
        bool indeterminado = texto.IndexOf("indeterminado", StringComparison.OrdinalIgnoreCase) >= 0;
        // "timeout" must be the whole trimmed text, so "timeout pinpad" is not Verificar here.
        // Text containing both "iRetCode: 99" and "Sin Acceso al Pinpad" skips this branch and
        // goes on to the later checks.
        if (inseguro || string.Equals(texto, "timeout", StringComparison.OrdinalIgnoreCase) || indeterminado)
        {
            // The code is set only when reproducido and indeterminado are both true, as in
            // "indeterminado" with reproducido=true → (Verificar, pago_sin_confirmar). A plain
            // timeout gives (Verificar, null).
            return (Verificar, reproducido && indeterminado ? CodPagoSinConfirmar : null);
        }

        // These three prefix checks ignore case and mark a charge that was never sent to the
        // terminal.
        if (texto.StartsWith("Verificando pago anterior", StringComparison.OrdinalIgnoreCase))
        {
            return (NoEnviado, CodPagoAnteriorEnVerificacion);
        }
        if (texto.StartsWith("El terminal se está actualizando", StringComparison.OrdinalIgnoreCase))
        {
            return (NoEnviado, CodTerminalActualizando);
        }
        if (texto.StartsWith("El terminal se está reiniciando", StringComparison.OrdinalIgnoreCase))
        {
            return (NoEnviado, CodTerminalReiniciando);
        }

        // Folio duplicado: se reporta como fallido con su propio código.
        if (string.Equals(texto, "A014-TRANSACCION DUPLICADA - NO APROBADO", StringComparison.Ordinal))
        {
            // This is reached only on an exact, case-sensitive match of the trimmed text. A
            // different casing or any extra text ends as (Fallido, null).
            return (Fallido, CodTransaccionDuplicada);
        }

        // Todo lo demás del POS es un rechazo.
        return (Fallido, null);
    }
}

// Cuerpo de POST /api/v1/totem/sale/execute.
public sealed class LocalSaleExecuteRequest
{
    public string? BuyOrder { get; set; }
    /// <summary>
    /// Amount is a decimal here, while the stored record keeps Total as a long.
    /// </summary>
    public decimal Amount { get; set; }
    public string? MedioPago { get; set; }
    public List<CartDto>? Items { get; set; }
}

// Registro de una venta local: carrito, resultado del POS, impresión y tiempos de cada paso.
public sealed class LocalSale
{
    public string BuyOrder { get; set; } = "";
    public string? DeviceId { get; set; }

    // Hora de la venta en UTC.
    public DateTime FechaUtc { get; set; }

    public string Mac { get; set; } = "";

    // Monto cobrado de la venta.
    public long Total { get; set; }
    /// <summary>
    /// If no payment method is set, the record defaults to "TransBank".
    /// </summary>
    public string MedioPago { get; set; } = "TransBank";
    public List<CartDto> Items { get; set; } = new();
    public LocalSalePos Pos { get; set; } = new();
    public LocalSaleImpresion Impresion { get; set; } = new();
    public LocalSalePasos Pasos { get; set; } = new();
}

public sealed class LocalSalePos
{
    public string? ResultJson { get; set; }
    public LocalSaleUltimaVenta? UltimaVenta { get; set; }
}

public sealed class LocalSaleUltimaVenta
{
    public string? Response { get; set; }
    public string? AuthCode { get; set; }
    public string? CardLast4 { get; set; }
    public long Amount { get; set; }
    public int? OperationNumber { get; set; }
}

public sealed class LocalSaleImpresion
{
    public int TicketsTotal { get; set; }
    public int TicketsImpresos { get; set; }
    public string? TicketsError { get; set; }
    public bool VoucherIntentado { get; set; }
    public bool VoucherImpreso { get; set; }
    public string? VoucherError { get; set; }
}

public sealed class LocalSalePasos
{
    /// <summary>
    /// Every step time is nullable, so steps a sale never reached stay null.
    /// </summary>
    public DateTime? ClicUtc { get; set; }
    public DateTime? AprobadoUtc { get; set; }
    public int? PosLatenciaMs { get; set; }
    public DateTime? InciertoUtc { get; set; }
    public string? InciertoError { get; set; }
    public DateTime? VeredictoUtc { get; set; }
    public DateTime? TicketsUtc { get; set; }
    public int? TicketsLatenciaMs { get; set; }
    public DateTime? VoucherUtc { get; set; }
    public int? VoucherLatenciaMs { get; set; }
}

/// <summary>
/// This wraps a sale with a flag for printing in progress and a free-text reason.
/// </summary>
public sealed class LocalSaleFile
{
    public LocalSale Venta { get; set; } = new();

    public bool Imprimiendo { get; set; }

    public string? Motivo { get; set; }
}

/// <summary>
/// This repeats the sale identity, cart and timing fields. Unlike LocalSalePasos, InciertoUtc is
/// required here.
/// </summary>
public sealed class LocalSaleUncertain
{
    public string BuyOrder { get; set; } = "";
    public string? DeviceId { get; set; }
    public string Mac { get; set; } = "";
    public long Total { get; set; }
    public List<CartDto> Items { get; set; } = new();
    public DateTime? ClicUtc { get; set; }
    public DateTime InciertoUtc { get; set; }
    public string? InciertoError { get; set; }
    public int? PosLatenciaMs { get; set; }
}

/// <summary>
/// Charged and Unverifiable are separate flags. OperationNumber is a plain int, so it defaults to 0
/// when absent, unlike the nullable field in LocalSaleUltimaVenta.
/// </summary>
public sealed class LocalSaleVerdict
{
    public string BuyOrder { get; set; } = "";
    public bool Charged { get; set; }
    public bool Unverifiable { get; set; }
    public string? Reason { get; set; }
    public long Amount { get; set; }
    public int OperationNumber { get; set; }
    public string? AuthCode { get; set; }
    public string? CardLast4 { get; set; }
    public string? Response { get; set; }
    public string? Trigger { get; set; }
    public DateTime VeredictoUtc { get; set; }
}
