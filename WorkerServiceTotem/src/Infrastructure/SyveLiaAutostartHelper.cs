/*
 * Cleans up a legacy local viewer's autostart and prepares a Chrome kiosk launch for the SyveLia
 * URL on Windows. The cleanup scans Run keys in HKLM (both registry views) and in loaded user
 * hives, plus .lnk/.url files in Startup folders, and deletes whatever contains one of the marker
 * substrings. To launch, chrome.exe is located via App Paths, then Program Files candidates, then
 * per-user AppData folders, and arguments are built around a dedicated profile folder.
 * KioskChromeProfile owns that folder: TryBuildKioskLaunch has it created and opened to local
 * Users before returning arguments, and its path is matched in WMI command lines to find and kill
 * kiosk processes.
 */
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Registro Windows para el navegador en modo quiosco del SyveLia.
/// </summary>
public static class SyveLiaAutostartHelper
{
    /// <summary>
    /// Used for both HKLM views; the per-user paths at the HKEY_USERS step repeat the same subkey
    /// after the SID.
    /// </summary>
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Public so callers can write the current Run entry under this name; the cleanup loop skips it
    /// by name even if its value matches a marker.
    /// </summary>
    public const string RegistryEntryName = "Totem Agent";

    /// <summary>Marcas del Visor local legacy (se quita su autoarranque, no el navegador).</summary>
    private static readonly string[] LegacyVisorMarkers = new[]
    {
        "Jaldatia.Totem.Web",
        "localhost/Jaldatia",
        "localhost\\Jaldatia"
    };

    /// <summary>
    /// Case-insensitive substring test against every marker; null, empty or whitespace input is
    /// never a match. Used for registry values and for decoded shortcut bytes alike.
    /// </summary>
    private static bool LooksLikeLegacyVisor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        foreach (var m in LegacyVisorMarkers)
        {
            if (value.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Elimina los artefactos de autoarranque del Visor local legacy: entradas <c>Run</c> de HKLM (64 y 32 bits)
    /// y de cada perfil cargado en HKEY_USERS, y accesos directos en las carpetas de Inicio. Solo se elimina
    /// lo que clasifica como Visor por sus marcas. No se toca la entrada <see cref="RegistryEntryName"/>.
    /// </summary>
    public static int RemoveLegacyLocalVisorAutostart(Action<string>? logInfo, Action<string>? logWarn)
    {
        // Counts deleted Run values and deleted shortcut files together; this total is the return
        // value.
        var removed = 0;

        // Each root carries a label used only in log messages.
        var roots = new List<(RegistryHive hive, RegistryView view, string subkey, string label)>
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64, RunKey, "HKLM (64)"),
            (RegistryHive.LocalMachine, RegistryView.Registry32, RunKey, "HKLM (32)"),
        };

        // Perfiles cargados (SIDs tipo S-1-5-21-...) bajo HKEY_USERS: aquí vivía el Run de cada usuario.
        try
        {
            // HKEY_USERS only holds hives of profiles that are currently loaded, so Run keys of
            // users not logged on are not reached here; only the Startup-folder pass below covers
            // those profiles.
            using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
            foreach (var sid in users.GetSubKeyNames())
            {
                // S-1-5-21 SIDs are the local and domain user accounts; system accounts such as
                // S-1-5-18 are skipped.
                if (!sid.StartsWith("S-1-5-21", StringComparison.OrdinalIgnoreCase)) continue;
                // The _Classes hives are per-user class registrations, not a Run location.
                if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                roots.Add((RegistryHive.Users, RegistryView.Registry64,
                           sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", $"usuario {sid}"));
            }
        }
        catch (Exception ex)
        {
            // If enumeration fails, the two HKLM roots are still processed.
            logWarn?.Invoke("No se pudieron enumerar los perfiles cargados: " + ex.Message);
        }

        foreach (var (hive, view, subkey, label) in roots)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                // Opened writable because values are deleted in place; a missing key returns null
                // and the root is skipped.
                using var run = baseKey.OpenSubKey(subkey, writable: true);
                if (run == null) continue;

                // GetValueNames returns an array snapshot, so deleting values inside the loop does
                // not disturb the iteration.
                foreach (var name in run.GetValueNames())
                {
                    if (string.Equals(name, RegistryEntryName, StringComparison.OrdinalIgnoreCase)) continue; // nuestra entrada nueva
                    // Non-string values (DWORD, binary) become null through 'as' and therefore
                    // never match.
                    if (!LooksLikeLegacyVisor(run.GetValue(name) as string)) continue;

                    run.DeleteValue(name, throwOnMissingValue: false);
                    removed++;
                    logInfo?.Invoke($"Visor legacy: entrada Run '{name}' eliminada de {label}.");
                }
            }
            catch (UnauthorizedAccessException uax)
            {
                // Each root has its own try, so a denied HKLM key does not stop the per-user
                // roots.
                logWarn?.Invoke($"Sin permiso sobre Run de {label}: {uax.Message}");
            }
            catch (Exception ex)
            {
                logWarn?.Invoke($"Error revisando Run de {label}: {ex.Message}");
            }
        }

        // Refuerzo: accesos directos del Visor anterior en carpetas de Inicio (común y de cada perfil).
        var startupDirs = new List<string>();
        // Entries added before an exception stay in the list, because the profile enumeration is
        // lazy and the catch only ends collection.
        try
        {
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            if (!string.IsNullOrWhiteSpace(common)) startupDirs.Add(common);

            // Profiles come from ProfileList, so unloaded users are included here even though
            // their Run keys were not visited.
            foreach (var userProfile in EnumerateProfileImagePathsFromRegistry())
                startupDirs.Add(Path.Combine(userProfile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"));
        }
        catch { /* best effort */ }

        foreach (var dir in startupDirs)
        {
            try
            {
                // Missing folders are skipped silently, which is common for profiles without a
                // roaming Startup folder.
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.GetFiles(dir))
                {
                    var ext = Path.GetExtension(file);
                    // Only .lnk and .url files are inspected; other files in Startup are left
                    // alone.
                    if (!ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase) &&
                        !ext.Equals(".url", StringComparison.OrdinalIgnoreCase)) continue;

                    // Buscar el token del Visor en ASCII y UTF-16: los .lnk/URL suelen guardar el destino en UTF-16,
                    // que puede empezar en un byte par o impar del archivo.
                    var bytes = File.ReadAllBytes(file);
                    // ASCII decoding turns every non-ASCII byte into '?', leaving single-byte text
                    // tokens readable.
                    var ascii = Encoding.ASCII.GetString(bytes);
                    // UTF-16 text is decoded twice, from offset 0 and from offset 1, and joined
                    // with a newline. For a 10-byte file the second decode covers bytes 1 to 9;
                    // for an empty file start and count are both 0, giving an empty string.
                    var utf16 = Encoding.Unicode.GetString(bytes) + "\n" + Encoding.Unicode.GetString(bytes, Math.Min(1, bytes.Length), Math.Max(0, bytes.Length - 1));
                    if (!LooksLikeLegacyVisor(ascii) && !LooksLikeLegacyVisor(utf16)) continue;

                    // An exception here ends the scan of this folder; the remaining files in it
                    // are not checked.
                    File.Delete(file);
                    removed++;
                    logInfo?.Invoke($"Visor legacy: acceso directo '{Path.GetFileName(file)}' eliminado de Inicio.");
                }
            }
            catch (Exception ex)
            {
                logWarn?.Invoke($"Error revisando la carpeta de Inicio {dir}: {ex.Message}");
            }
        }

        // Logged once so a run with nothing to remove still leaves a trace.
        if (removed == 0)
            logInfo?.Invoke("Visor legacy: sin entradas de autoarranque que eliminar.");

        return removed;
    }

    /// <summary>
    /// Args de Chrome para el kiosco, con perfil dedicado (<see cref="KioskChromeProfile"/>).
    /// Sin gestos (pinch/swipe).
    /// </summary>
    private static string BuildKioskArgs(string url) =>
        $"\"{url}\" --kiosk --user-data-dir=\"{KioskChromeProfile.Dir}\" --no-first-run --no-default-browser-check --hide-crash-restore-bubble --disable-pinch --overscroll-history-navigation=0 --disable-features=BlockInsecurePrivateNetworkRequests";

    /// <summary>
    /// Prepara el lanzamiento en modo quiosco: ruta de Chrome detectada y argumentos con la URL del SyveLia.
    /// </summary>
    public static bool TryBuildKioskLaunch(string syveLiaBaseUrl, out string exePath, out string arguments, Action<string>? logWarn)
    {
        // On failure both outputs stay empty strings, never null.
        exePath = "";
        arguments = "";
        string chrome;
        try
        {
            chrome = FindChromePath();
        }
        catch (Exception ex)
        {
            logWarn?.Invoke("Inicio automático de Kiosk: Chrome no encontrado para lanzar en sesión. " + ex.Message);
            // A missing browser is reported through logWarn and false, not thrown.
            return false;
        }

        exePath = chrome;
        // Asegurar el perfil dedicado antes de lanzar.
        KioskChromeProfile.EnsureDir(logWarn);
        // NormalizeSyveLiaUrl throws ArgumentException on a blank URL; it is not caught, so it
        // reaches the caller with exePath already set.
        arguments = BuildKioskArgs(NormalizeSyveLiaUrl(syveLiaBaseUrl));
        return true;
    }

    private static string NormalizeSyveLiaUrl(string syveLiaBaseUrl)
    {
        var u = (syveLiaBaseUrl ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(u)) throw new ArgumentException("La URL del SyveLia es inválida.", nameof(syveLiaBaseUrl));

        return u + "/";
    }

    /// <summary>
    /// Localiza chrome.exe en disco. No usa WMI. Fallo si no se encuentra.
    /// </summary>
    private static string FindChromePath()
    {
        // App Paths wins whenever it names an existing file.
        if (TryChromePathFromAppPathsRegistry(out var fromRegistry) && fromRegistry != null)
            return fromRegistry;

        // Candidates are tried in the order built by BuildStandardChromeCandidateList, duplicates
        // removed.
        foreach (var p in GetStandardChromeExeCandidates())
        {
            if (File.Exists(p))
                return p;
            var dir = Path.GetDirectoryName(p);
            // When a candidate file is absent, its Application folder is still probed for a
            // version subfolder holding chrome.exe.
            if (!string.IsNullOrEmpty(dir) && TryResolveChromeExeInChromeApplicationDir(dir, out var inDir) && inDir != null)
                return inDir;
        }

        // Per-user installs are the last resort, visiting ProfileList profiles before folders
        // found under Users.
        if (TryChromePathUnderUserProfiles(out var fromLocal) && fromLocal != null)
            return fromLocal;

        // Reaching here means every source failed; TryBuildKioskLaunch turns this into a warning
        // and false.
        throw new FileNotFoundException(
            "No se encontró chrome.exe. Se buscó: App Paths, Program Files, perfiles (ProfileList + C:\\Users), y chrome.exe bajo ...\\Google\\Chrome\\Application (incl. subcarpeta de versión).");
    }

    /// <summary>
    /// Busca chrome.exe en la carpeta &quot;Application&quot; de Chrome: directamente o en una subcarpeta de versión (p. ej. 131.0.6778.140).
    /// </summary>
    private static bool TryResolveChromeExeInChromeApplicationDir(string chromeApplicationDir, out string? chromeExe)
    {
        chromeExe = null;
        if (string.IsNullOrWhiteSpace(chromeApplicationDir)) return false;
        try
        {
            if (!Directory.Exists(chromeApplicationDir)) return false;
            // GetFullPath normalizes the folder so the joined paths below are absolute.
            var baseDir = Path.GetFullPath(chromeApplicationDir.TrimEnd('\\'));
            var direct = Path.Combine(baseDir, "chrome.exe");
            if (File.Exists(direct))
            {
                chromeExe = direct;
                return true;
            }

            // Returns the first subfolder, in enumeration order, that contains chrome.exe; no
            // version comparison is made.
            foreach (var sub in Directory.EnumerateDirectories(baseDir))
            {
                // An unreadable subfolder is skipped and the scan continues with the next one.
                try
                {
                    var inSub = Path.Combine(sub, "chrome.exe");
                    if (File.Exists(inSub))
                    {
                        chromeExe = inSub;
                        return true;
                    }
                }
                catch
                {
                    /* otra subcarpeta */
                }
            }
        }
        catch
        {
            /* ignorar */
        }

        return false;
    }

    /// <summary>
    /// The default (unnamed) value of this key holds the executable path.
    /// </summary>
    private const string AppPathsChrome = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";

    /// <summary>Perfiles registrados en ProfileList (ProfileImagePath) con SID S-1-5-*, sin claves *_Classes; solo los que existen en disco.</summary>
    private static IEnumerable<string> EnumerateProfileImagePathsFromRegistry()
    {
        var profileListPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
        // The keys are opened only when enumeration starts and are disposed when it ends, because
        // this is an iterator.
        using var profileList = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var profilesKey = profileList.OpenSubKey(profileListPath, writable: false);
        if (profilesKey == null) yield break;

        foreach (var sid in profilesKey.GetSubKeyNames())
        {
            // The broader S-1-5- prefix admits service and system account profiles as well as user
            // accounts.
            if (!sid.StartsWith("S-1-5-", StringComparison.OrdinalIgnoreCase)) continue;
            if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;

            using var sidKey = profilesKey.OpenSubKey(sid, writable: false);
            var raw = sidKey?.GetValue("ProfileImagePath") as string;
            if (string.IsNullOrWhiteSpace(raw)) continue;

            string expanded;
            try
            {
                // Quotes and surrounding spaces are removed and variables such as %SystemDrive%
                // expanded; a path that fails to normalize skips that profile.
                expanded = Path.GetFullPath(Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"')));
            }
            catch
            {
                continue;
            }

            // Profiles whose folder is gone are dropped; the trailing backslash is removed so
            // later de-duplication compares equal strings.
            if (!Directory.Exists(expanded)) continue;
            yield return expanded.TrimEnd('\\');
        }
    }

    /// <summary>
    /// App Paths es la fuente más fiable (equivale a buscar &quot;chrome.exe&quot; en Inicio).
    /// </summary>
    private static bool TryChromePathFromAppPathsRegistry(out string? path)
    {
        path = null;
        // The 64-bit view is read first, then the 32-bit one; a failure in one view moves on to
        // the next.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var app = baseKey.OpenSubKey(AppPathsChrome, writable: false);
                // GetValue(string.Empty) reads the key's default value.
                var raw = app?.GetValue(string.Empty) as string;
                if (string.IsNullOrWhiteSpace(raw)) continue;

                // A relative or malformed value yields null and does not count as found.
                var full = NormalizeExePath(raw);
                if (full != null && File.Exists(full))
                {
                    path = full;
                    return true;
                }
            }
            catch
            {
                /* siguiente vista de registro */
            }
        }

        return false;
    }

    private static string? NormalizeExePath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            var expanded = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
            // Unrooted paths are rejected, so a bare "chrome.exe" never resolves against the
            // working directory.
            if (!Path.IsPathRooted(expanded)) return null;
            return Path.GetFullPath(expanded);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rutas candidatas de chrome.exe, sin duplicados.
    /// </summary>
    private static IEnumerable<string> GetStandardChromeExeCandidates()
    {
        // Case-insensitive, so with ProgramW6432 and ProgramFiles both "C:\Program Files", and the
        // fixed C: paths below, each path is yielded once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in BuildStandardChromeCandidateList())
        {
            if (!seen.Add(p)) continue;
            yield return p;
        }
    }

    private static List<string> BuildStandardChromeCandidateList()
    {
        var list = new List<string>();
        // Drops anything NormalizeExePath rejects, so the list holds only absolute paths.
        void add(string fullPath)
        {
            var full = NormalizeExePath(fullPath);
            if (full != null) list.Add(full);
        }

        // Variables de Program Files (entorno de sesión)
        foreach (var key in new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" })
        {
            try
            {
                // A variable that is not defined gives an empty string and is skipped.
                var pf = (Environment.GetEnvironmentVariable(key) ?? "").Trim().TrimEnd('\\');
                if (pf.Length == 0) continue;
                add(Path.Combine(pf, "Google", "Chrome", "Application", "chrome.exe"));
            }
            catch
            {
                /* ignorar */
            }
        }

        try
        {
            // This is the local AppData of the account running the process, not of the interactive
            // user.
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localApp))
                add(Path.Combine(localApp, "Google", "Chrome", "Application", "chrome.exe"));
        }
        catch
        {
            /* ignorar */
        }

        // Rutas fijas en la unidad del sistema
        add(@"%SystemDrive%\Program Files\Google\Chrome\Application\chrome.exe");
        // The fixed C: lines below repeat these when the system drive is C:; de-duplication
        // removes the repeats.
        add(@"%SystemDrive%\Program Files (x86)\Google\Chrome\Application\chrome.exe");
        add(@"C:\Program Files\Google\Chrome\Application\chrome.exe");
        add(@"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe");
        return list;
    }

    /// <summary>Chrome instalado por usuario, bajo AppData\Local de cada perfil.</summary>
    private static bool TryChromePathUnderUserProfiles(out string? path)
    {
        path = null;
        // Guards against the same folder arriving from two sources.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var userRoot in EnumerateAllUserProfileRoots())
        {
            if (string.IsNullOrWhiteSpace(userRoot)) continue;
            if (!visited.Add(userRoot)) continue;

            try
            {
                // Only Chrome's per-user location under each profile is probed, directly and in
                // version subfolders.
                var localDir = Path.Combine(userRoot, "AppData", "Local", "Google", "Chrome", "Application");
                if (TryResolveChromeExeInChromeApplicationDir(localDir, out var inDir) && inDir != null)
                {
                    path = inDir;
                    return true;
                }
            }
            catch
            {
                /* siguiente usuario */
            }
        }

        return false;
    }

    /// <summary>Unión: ProfileList + carpetas bajo &lt;Unidad&gt;\Users.</summary>
    private static IEnumerable<string> EnumerateAllUserProfileRoots()
    {
        // ProfileList paths come first, then folder-scan paths not already yielded.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in EnumerateProfileImagePathsFromRegistry())
        {
            if (!seen.Add(p)) continue;
            yield return p;
        }

        foreach (var p in EnumerateUserProfileRootsFromUsersFolder())
        {
            if (!seen.Add(p)) continue;
            yield return p;
        }
    }

    /// <summary>
    /// Infiere &lt;Unidad&gt;\Users\&lt;usuario&gt; desde System32 (o la sesión actual), sin leer el registro HKLM.
    /// </summary>
    private static IEnumerable<string> EnumerateUserProfileRootsFromUsersFolder()
    {
        // Perfil del proceso (p. ej. servicio como Local System).
        string? processUserProfile = null;
        try
        {
            // The running process's own profile is yielded before the Users folder scan.
            processUserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        catch
        {
            /* ignorar */
        }

        if (!string.IsNullOrWhiteSpace(processUserProfile))
            yield return processUserProfile.TrimEnd('\\');

        string? usersParent = null;
        try
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var root = Path.GetPathRoot(windows);
            if (!string.IsNullOrWhiteSpace(root))
                usersParent = Path.Combine(root.TrimEnd('\\', '/'), "Users");
        }
        catch
        {
            /* ignorar */
        }

        if (string.IsNullOrWhiteSpace(usersParent) || !Directory.Exists(usersParent))
            yield break;

        string[]? names = null;
        try
        {
            names = Directory.GetDirectories(usersParent);
        }
        catch
        {
            /* ignorar */
        }

        if (names == null) yield break;

        foreach (var full in names)
        {
            var folder = Path.GetFileName(full);
            // Shared and alias folders are not real user profiles and are skipped.
            if (string.Equals(folder, "Public", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(folder, "All Users", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(folder, "Default User", StringComparison.OrdinalIgnoreCase)) continue;
            yield return full.TrimEnd('\\');
        }
    }
}

/// <summary>Perfil persistente para el navegador de quiosco.</summary>
public static class KioskChromeProfile
{
    /// <summary>
    /// Fixed folder under CommonApplicationData; the same string appears in the launch arguments
    /// and is searched for in command lines by EsKiosko.
    /// </summary>
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SyveLia", "ChromeKiosk");

    /// <summary>
    /// Set after the folder exists, even if the permission change failed, so later calls skip the
    /// work.
    /// </summary>
    private static bool _dirListo;

    /// <summary>Crea el perfil y lo deja escribible por todos los usuarios locales (usuario interactivo y servicio SYSTEM).</summary>
    public static void EnsureDir(Action<string>? logWarn)
    {
        // After the first successful creation, later calls return at once.
        if (_dirListo) return;
        try
        {
            var di = Directory.CreateDirectory(Dir);
            try
            {
                var sec = di.GetAccessControl();
                var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                // Grants Modify to the local Users group, inherited by subfolders and files, so a
                // browser running as an interactive user can write the profile that this process
                // created.
                sec.AddAccessRule(new FileSystemAccessRule(users,
                    FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                di.SetAccessControl(sec);
            }
            catch (Exception ex)
            {
                // A permission failure is only logged; the folder still counts as ready.
                logWarn?.Invoke($"Perfil del kiosko: no se pudo dar permiso de escritura a Usuarios en {Dir}: {ex.Message}");
            }
            _dirListo = true;
        }
        catch (Exception ex)
        {
            // A failed creation leaves the flag unset, so the next call tries again.
            logWarn?.Invoke($"Perfil del kiosko: no se pudo crear {Dir}: {ex.Message}");
        }
    }

    /// <summary>
    /// ¿Hay una instancia de Chrome corriendo como kiosco (en cualquier sesión)?
    /// Vía Win32_Process; si WMI falla, fallback a GetProcessesByName.
    /// </summary>
    public static bool IsKioskRunning()
    {
        try
        {
            var pids = KioskPids(out var wmiOk);
            // When WMI answered, its count is final, zero included.
            if (wmiOk) return pids.Count > 0;
        }
        catch
        {
            /* WMI no disponible: fallback. */
        }

        // Fallback: true if any chrome process exists, kiosk or not.
        try { return System.Diagnostics.Process.GetProcessesByName("chrome").Length > 0; }
        catch { return false; }
    }

    /// <summary>Mata las instancias de Chrome corriendo como kiosco. Devuelve cuántas.</summary>
    public static int KillKiosk(Action<string>? logWarn)
    {
        var n = 0;
        List<int> pids;
        try
        {
            pids = KioskPids(out var wmiOk);
            // Unlike IsKioskRunning there is no by-name fallback here, so without WMI nothing is
            // killed.
            if (!wmiOk)
            {
                logWarn?.Invoke("Cerrar Visor: WMI no respondió; no se cerró ningún navegador.");
                return 0;
            }
        }
        catch (Exception ex)
        {
            logWarn?.Invoke($"Cerrar Visor: no se pudo listar los procesos de Chrome: {ex.Message}");
            return 0;
        }

        foreach (var pid in pids)
        {
            try
            {
                using var p = System.Diagnostics.Process.GetProcessById(pid);
                if (p.HasExited) continue;
                // Kills the whole process tree; a process that already exited or cannot be opened
                // is skipped without counting.
                p.Kill(entireProcessTree: true);
                n++;
            }
            catch
            {
                /* ya terminó o sin permiso */
            }
        }

        return n;
    }

    private static List<int> KioskPids(out bool wmiOk)
    {
        var pids = new List<int>();
        wmiOk = false;
        try
        {
            // WQL query for every chrome.exe process with its command line, across all sessions.
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'chrome.exe'");
            using var coll = searcher.Get();
            foreach (ManagementBaseObject mo in coll)
            {
                using (mo)
                {
                    var cmd = mo["CommandLine"] as string;
                    // A missing or empty command line cannot be classified, so that process is
                    // left out.
                    if (string.IsNullOrEmpty(cmd) || !EsKiosko(cmd)) continue;
                    if (mo["ProcessId"] is { } idObj)
                        pids.Add(Convert.ToInt32(idObj));
                }
            }
            // Set only after the whole collection was read without error.
            wmiOk = true;
        }
        catch
        {
            // On any error, a partial list is discarded, so callers see either a complete list or
            // none.
            pids.Clear();
        }

        return pids;
    }

    /// <summary>El proceso de Chrome pertenece al kiosco (--kiosk o nuestro perfil en la línea de comandos).</summary>
    private static bool EsKiosko(string cmd) =>
        cmd.Contains("--kiosk", StringComparison.OrdinalIgnoreCase)
        || cmd.Contains(Dir, StringComparison.OrdinalIgnoreCase);
}
