/*
 * Turns the numeric result codes of the sale endpoint into Spanish text and into a coarse Clase
 * that guides what to do next. Describe lists specific codes one by one, passes 78–95 to
 * PosIntermediateSteps, and returns "código no listado" for any other value. Clasificar uses its
 * own explicit lists, separate from Describe, so a code can have a description and still be
 * classified Desconocido.
 */
namespace WorkerServiceTotem.Pos;

/// <summary>
/// Códigos de respuesta devueltos por <c>/pp/transaction/sale</c> (enum rescodepay, pinpadDLL.c).
/// </summary>
public static class PosResponseCodes
{
    /// <summary>
    /// The explicit arms are checked first; only codes outside them that fall in 78–95 reach the
    /// range arm. For example, 93 → "Declinada" and 92 → "Lector no conectado", both from
    /// PosIntermediateSteps.
    /// </summary>
    public static string Describe(int rc) => rc switch
    {
        0 => "Aprobado",
        1 => "Rechazado",
        2 => "Host no responde",
        3 => "Conexión falló",
        4 => "Transacción ya fue anulada",
        5 => "No existe transacción para anular",
        6 => "Tarjeta no soportada",
        7 => "Transacción cancelada desde el POS",
        8 => "No puede anular transacción débito",
        9 => "Error lectura tarjeta",
        10 => "Monto menor al mínimo permitido",
        11 => "No existe venta",
        12 => "Transacción no soportada",
        13 => "Debe ejecutar cierre",
        14 => "No hay tono",
        15 => "Archivo BITMAP.DAT no encontrado",
        16 => "Error formato respuesta del host",
        17 => "Error en los 4 últimos dígitos",
        18 => "Menú inválido",
        19 => "Tarjeta distinta (ERROR_TARJ_DIST)",
        20 => "Tarjeta inválida",
        21 => "Anulación no permitida",
        22 => "Tiempo agotado en el terminal (TIMEOUT)",
        24 => "Impresora sin papel",
        25 => "Fecha inválida",
        26 => "Debe cargar llaves",
        27 => "Debe actualizar",
        54 => "Rechazado",
        60 => "Error en número de cuotas",
        61 => "Error en armado de solicitud",
        62 => "Problema con el pinpad interno",
        65 => "Error al procesar la respuesta del host",
        67 => "Superó número máximo de ventas, debe ejecutar cierre",
        68 => "Error genérico, falla al ingresar montos",
        70 => "Error de formato campo de boleta",
        71 => "Error de largo campo de impresión",
        72 => "Error de monto venta, debe ser mayor que 0",
        73 => "Terminal ID no configurado",
        74 => "Debe ejecutar cierre",
        75 => "Comercio no tiene tarjetas configuradas",
        76 => "Superó número máximo de ventas, debe ejecutar cierre",
        77 => "Debe ejecutar cierre",
        >= 78 and <= 95 => PosIntermediateSteps.Describe(rc),
        _ => "código no listado"
    };

    /// <summary>
    /// Examples: 22 (terminal timeout) → VerificarHost, 93 → Rechazo, 92 → SinAcceso, 90 and 91 →
    /// Tecnico, while 80 (waiting for installments) matches no arm → Desconocido.
    /// </summary>
    public static Clase Clasificar(int rc) => rc switch
    {
        0 => Clase.Aprobada,
        1 or 6 or 9 or 17 or 19 or 20 or 54 or 93 => Clase.Rechazo,
        7 => Clase.Cancelada,
        2 or 3 or 16 or 22 or 65 or 94 or 95 => Clase.VerificarHost,
        13 or 67 or 74 or 76 or 77 => Clase.Cierre,
        62 or 92 => Clase.SinAcceso,
        4 or 5 or 8 or 10 or 11 or 12 or 14 or 15 or 18 or 21 or 24 or 25 or 26 or 27
            or 60 or 61 or 68 or 70 or 71 or 72 or 73 or 75 or 90 or 91 => Clase.Tecnico,
        _ => Clase.Desconocido
    };

    /// <summary>
    /// Each code listed in Clasificar belongs to exactly one of these classes.
    /// </summary>
    public enum Clase
    {
        /// <summary>
        /// Returned only for code 0.
        /// </summary>
        Aprobada,
        /// <summary>Declinada por el banco: cambiar tarjeta o reintentar, no es caída del sistema.</summary>
        Rechazo,
        /// <summary>
        /// Returned only for code 7, a cancellation made from the POS.
        /// </summary>
        Cancelada,
        /// <summary>Puede haberse aprobado: verificar estado del host antes de reintentar.</summary>
        VerificarHost,
        /// <summary>El POS exige ejecutar cierre en el SIA.</summary>
        Cierre,
        /// <summary>Pinpad inalcanzable o sin acceso: caída real del canal.</summary>
        SinAcceso,
        /// <summary>Problema técnico del pinpad/terminal, no de caída de red.</summary>
        Tecnico,
        /// <summary>
        /// Any code not listed in Clasificar, including intermediate steps 78–89 and negative
        /// values.
        /// </summary>
        Desconocido
    }
}
