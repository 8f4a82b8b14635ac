namespace WorkerServiceTotem.Infrastructure
{
    /// <summary>
    /// Utilidades reutilizables para creación de directorios y archivos del agente.
    /// </summary>
    public static class PathHelper
    {
        /// <summary>
        /// Crea el directorio indicado si no existe.
        /// </summary>
        public static void EnsureDirectoryExists(string dir)
        {
            // Null or empty is ignored. CreateDirectory does nothing if the folder exists.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Crea la carpeta que contiene el archivo indicado si no existe.
        /// Útil para logs y archivos temporales.
        /// </summary>
        public static void EnsureDirectoryForFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            // A bare file name or a root path yields an empty or null directory, so nothing is
            // created.
            var dir = Path.GetDirectoryName(filePath);
            EnsureDirectoryExists(dir);
        }
    }
}
