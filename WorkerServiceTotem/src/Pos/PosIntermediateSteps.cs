namespace WorkerServiceTotem.Pos;

/// <summary>
/// Valores de <c>last_intermediate_step</c> devueltos por la librería (pinpadDLL.c, enum interstepmsg).
/// Es el mejor indicador de en qué punto está el SIA/pinpad durante una venta.
/// </summary>
public static class PosIntermediateSteps
{
    /// <summary>
    /// Codes 78 to 95 are intermediate steps; anything outside that range yields "desconocido"
    /// rather than throwing.
    /// </summary>
    public static string Describe(int code) => code switch
    {
        78 => "Esperando leer tarjeta",
        79 => "Solicitando confirmar monto",
        80 => "Esperando selección de cuotas",
        81 => "Solicitando ingreso de clave",
        82 => "Enviando transacción al host",
        83 => "Selección menú crédito/redcompra",
        84 => "Opere tarjeta",
        85 => "Selección de cuotas",
        86 => "Ingreso de cuotas",
        87 => "Confirmación de cuotas",
        88 => "Error cantidad cuotas",
        89 => "Opción mes de gracia",
        90 => "Inicialización exitosa",
        91 => "Inicialización fallida",
        92 => "Lector no conectado",
        93 => "Declinada",
        94 => "Error al procesar respuesta",
        95 => "Error al imprimir TASA",
        _ => "desconocido"
    };

    /// <summary>
    /// A null code prints "ninguno"; otherwise the number is formatted culture-independently,
    /// followed by its description, e.g. "81 (Solicitando ingreso de clave)".
    /// </summary>
    public static string Label(int? code)
        => code is null ? "ninguno" : $"{code.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} ({Describe(code.Value)})";
}
