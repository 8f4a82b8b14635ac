using System.Text.Json;
using System.Text.Json.Serialization;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Opciones JSON compartidas: serializar JSON indentado, y deserializar haciendo
/// coincidencia de propiedades insensible a mayúsculas (con variante tolerante a
/// números escritos como cadena).
/// </summary>
public static class JsonDefaults
{
    /// <summary>Serialización legible con sangría (WriteIndented).</summary>
    public static readonly JsonSerializerOptions Indented = new()
    {
        WriteIndented = true
    };

    /// <summary>Deserialización que ignora mayúsculas/minúsculas de las propiedades.</summary>
    public static readonly JsonSerializerOptions CaseInsensitive = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Deserialización tolerante: insensible a mayúsculas y que admite números
    /// entregados como cadena (p. ej. "123").
    /// </summary>
    public static readonly JsonSerializerOptions Tolerant = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };
}
