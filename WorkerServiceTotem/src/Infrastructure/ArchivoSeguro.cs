namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Escritura "todo o nada" de archivos de estado, para que un corte de luz no
/// los deje a medio escribir.
///
/// Técnica: escribe a un temporal en el MISMO directorio y lo mueve sobre el
/// destino, usando un FileStream WriteThrough + Flush(true) para que los datos
/// lleguen al almacenamiento antes del reemplazo. UTF-8 SIN BOM, para no
/// romper a los lectores que no quitan el BOM.
/// </summary>
internal static class ArchivoSeguro
{
    private static readonly System.Text.UTF8Encoding Utf8SinBom = new(false);

    public static void EscribirTexto(string path, string contenido)
    {
        // The temporary file sits next to the target, so the move stays on the same volume; a
        // previous leftover ".tmp" is overwritten by FileMode.Create.
        var tmp = path + ".tmp";
        using (var fs = new System.IO.FileStream(tmp, System.IO.FileMode.Create,
                   System.IO.FileAccess.Write, System.IO.FileShare.None,
                   4096, System.IO.FileOptions.WriteThrough))
        {
            // Encoding without BOM writes only the content bytes, with no preamble in front.
            var bytes = Utf8SinBom.GetBytes(contenido);
            fs.Write(bytes, 0, bytes.Length);
            // Flush(true) asks the OS to push the data to the device before the rename, so the
            // rename never exposes an empty or partial file.
            fs.Flush(flushToDisk: true);
        }
        // Reemplazo en el mismo directorio (y el mismo volumen).
        System.IO.File.Move(tmp, path, overwrite: true);
    }
}
