using System;
using System.Linq;
using Microsoft.Win32;

namespace WorkerServiceTotem.Infrastructure
{
    /// <summary>
    /// Hardening del SO para que un EQUIPO COMPARTIDO no pueda salirse del
    /// kiosko: deshabilita los accesos de Windows que saltan por encima del
    /// kiosko de pantalla completa.
    ///
    /// Piezas que cierra:
    ///  - Gesto de deslizar desde el borde de la pantalla táctil.
    ///  - Borde IZQUIERDO: widgets.
    ///  - Borde DERECHO: centro de notificaciones.
    ///
    /// Las políticas de máquina van en HKLM; las de usuario se escriben en
    /// CADA hive de usuario cargado en HKEY_USERS.
    ///  - SoftwareSASGeneration: permite que el escritorio remoto mande
    ///    Ctrl+Alt+Supr por software (SendSAS).
    ///  - Chrome: auto-concede el permiso de acceso a la red local al origen
    ///    https://[*.]syvelia.com vía LocalNetworkAccessAllowedForUrls, para
    ///    que el visor de escritorio remoto no muestre el prompt de
    ///    consentimiento. Política de máquina → cubre todas las cuentas.
    /// </summary>
    public static class KioskOsHardeningHelper
    {
        /// <summary>
        /// The value name "1" is the first entry of the Chrome list policy. Apply and Revert manage
        /// only this entry, and any other entries in the list are left as they are.
        /// </summary>
        private const string ChromeLnaSubKey = "SOFTWARE\\Policies\\Google\\Chrome\\LocalNetworkAccessAllowedForUrls";
        private const string ChromeLnaNombre = "1";
        private const string ChromeLnaValor = "https://[*.]syvelia.com";
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string StartupApprovedKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\";
        private const string SystemAppDataKey = "Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\SystemAppData";

        /// <summary>
        /// Una política de registro: REG_DWORD = valor. SubKey relativo a la
        /// raíz (HKLM para las de máquina; la raíz del hive para las de usuario).
        /// </summary>
        private sealed record Politica(string SubKey, string Nombre, int Valor, string Motivo);

        /// <summary>Claves de máquina (HKLM).</summary>
        private static readonly Politica[] MaquinaPolicies = new[]
        {
            // Gesto de deslizar desde el borde de la pantalla táctil.
            new Politica("SOFTWARE\\Policies\\Microsoft\\Windows\\EdgeUI", "AllowEdgeSwipe", 0, "gesto de borde táctil"),
            // Borde derecho: centro de notificaciones.
            new Politica("SOFTWARE\\Policies\\Microsoft\\Windows\\Explorer", "DisableNotificationCenter", 1, "Centro de notificaciones (borde derecho)"),
            // Borde izquierdo: widgets.
            new Politica("SOFTWARE\\Policies\\Microsoft\\Dsh", "AllowNewsAndInterests", 0, "Widgets (borde izquierdo)"),
            // Ctrl+Alt+Supr por software (escritorio remoto): la SAS (SendSAS)
            // sólo se acepta si esta política lo permite.
            new Politica("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "SoftwareSASGeneration", 1, "Ctrl+Alt+Supr por software (escritorio remoto)"),
        };

        /// <summary>Claves de usuario: van en CADA hive de HKEY_USERS.</summary>
        private static readonly Politica[] UsuarioPolicies = new[]
        {
            new Politica("Software\\Policies\\Microsoft\\Windows\\EdgeUI", "AllowEdgeSwipe", 0, "gesto de borde táctil"),
        };

        /// <summary>
        /// Preferencias de usuario que se apagan junto con las aplicaciones de
        /// inicio: avisos del sistema y botones del shell en la barra.
        /// </summary>
        private static readonly Politica[] InicioUsuarioPrefs = new[]
        {
            // Aviso de arranque "Terminemos de configurar el dispositivo".
            new Politica("Software\\Microsoft\\Windows\\CurrentVersion\\UserProfileEngagement", "ScoobeSystemSettingEnabled", 0, "aviso \"Terminemos de configurar el dispositivo\""),
            new Politica("Software\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager", "SubscribedContent-310093Enabled", 0, "pantalla de bienvenida tras actualizaciones"),
            // Botones del shell en la barra de tareas.
            new Politica("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "ShowCopilotButton", 0, "botón de Copilot en la barra"),
            new Politica("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced", "TaskbarMn", 0, "botón de Chat (Teams) en la barra"),
        };

        /// <summary>Prefijos de las entradas Run que arrancan al iniciar sesión y no
        /// sirven en un tótem. No se borran: sólo se desactivan en StartupApproved.</summary>
        private static readonly string[] InicioRunPrefijos = new[]
        {
            "Teams", "com.squirrel.Teams", "MSTeams", "OneDrive",
            "MicrosoftEdgeAutoLaunch", "Spotify", "Skype",
        };

        /// <summary>Prefijos de los paquetes de la Tienda cuyas tareas de inicio se
        /// desactivan en SystemAppData.</summary>
        private static readonly string[] InicioPaquetePrefijos = new[]
        {
            "MSTeams_", "MicrosoftTeams_", "Microsoft.YourPhone_", "Microsoft.XboxGamingOverlay_",
            "Microsoft.549981C3F5F10_", "Microsoft.Windows.DevHome_", "Clipchamp.Clipchamp_",
            "Microsoft.Todos_", "SpotifyAB.SpotifyMusic_", "Microsoft.SkypeApp_",
        };

        private static readonly System.Collections.Generic.HashSet<string> _yaAvisado = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Repeated failures are logged only once per key for the lifetime of the process. Because
        /// Apply runs repeatedly, this stops one denied key from flooding the log on every pass.
        /// Successful writes are never suppressed.
        /// </summary>
        private static void WarnUnaVez(string clave, string mensaje, Action<string>? logWarn)
        {
            // The set is shared between concurrent callers, so the check-and-add runs under a
            // lock. The log call happens outside the lock.
            lock (_yaAvisado)
            {
                // Add returns false for a key that has already been seen, so only the first call
                // goes on to log.
                if (!_yaAvisado.Add(clave)) return;
            }
            logWarn?.Invoke(mensaje);
        }

        /// <summary>
        /// Aplica (idempotente) los ajustes de máquina, la política de red local
        /// de Chrome y los de usuario en cada hive S-1-5-21-* cargado en
        /// HKEY_USERS. Devuelve cuántos ajustes escribió (0 = todo ya estaba
        /// aplicado).
        /// </summary>
        public static int Apply(Action<string>? logInfo, Action<string>? logWarn)
        {
            int cambios = 0;
            cambios += AplicarMaquina(logInfo, logWarn);
            cambios += AplicarChromeLna(logInfo, logWarn);
            // The per-user pass runs after both machine steps. A failure in any step only lowers
            // the count, so the other steps still run.
            cambios += PorCadaUsuario((sid, hive) => AplicarUsuario(sid, hive, logInfo, logWarn), logWarn);
            // A total of 0 means every value already matched. Repeated calls are therefore cheap,
            // and they log only the "no changes" line.
            if (cambios > 0)
                logInfo?.Invoke($"Bloqueo del tótem: {cambios} ajuste(s) aplicado(s). " +
                    "La barra de tareas y los botones del shell quedan ocultos en el PRÓXIMO arranque del equipo.");
            else
                logInfo?.Invoke("Bloqueo del tótem: ya estaba todo aplicado (sin cambios).");
            return cambios;
        }

        /// <summary>Revierte todo: quita las mismas claves. Efectivo en el
        /// próximo arranque.</summary>
        public static int Revert(Action<string>? logInfo, Action<string>? logWarn)
        {
            int quitados = 0;
            try
            {
                // The 64-bit view keeps the paths the same as the ones Apply writes, even when the
                // process runs as 32-bit.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                foreach (var p in MaquinaPolicies)
                {
                    try
                    {
                        using var k = hklm.OpenSubKey(p.SubKey, writable: true);
                        // Only values that actually exist are deleted and counted, so a second
                        // Revert returns 0. The subkeys themselves are left in place.
                        if (k?.GetValue(p.Nombre) == null) continue;
                        k.DeleteValue(p.Nombre, throwOnMissingValue: false);
                        quitados++;
                    }
                    catch (Exception ex) { logWarn?.Invoke($"Bloqueo del tótem: no se pudo revertir {p.Nombre}: {ex.Message}"); }
                }
            }
            catch (Exception ex) { logWarn?.Invoke($"Bloqueo del tótem: no se pudo abrir HKLM para revertir: {ex.Message}"); }

            try
            {
                // Política auto-concedida por Apply: la de red local de Chrome.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var k = hklm.OpenSubKey(ChromeLnaSubKey, writable: true);
                if (k?.GetValue(ChromeLnaNombre) != null)
                {
                    k.DeleteValue(ChromeLnaNombre, throwOnMissingValue: false);
                    quitados++;
                }
            }
            catch (Exception ex) { logWarn?.Invoke($"Bloqueo del tótem: no se pudo revertir la política LNA de Chrome: {ex.Message}"); }

            // Only the values from UsuarioPolicies are removed per user. The startup changes are
            // undone by RevertInicio instead.
            quitados += PorCadaUsuario((sid, hive) =>
            {
                int q = 0;
                foreach (var p in UsuarioPolicies)
                {
                    try
                    {
                        using var k = hive.OpenSubKey(p.SubKey, writable: true);
                        if (k?.GetValue(p.Nombre) == null) continue;
                        k.DeleteValue(p.Nombre, throwOnMissingValue: false);
                        q++;
                    }
                    catch (Exception ex) { logWarn?.Invoke($"Bloqueo del tótem [{sid}]: no se pudo revertir {p.Nombre}: {ex.Message}"); }
                }
                return q;
            }, logWarn);

            logInfo?.Invoke($"Bloqueo del tótem REVERTIDO: {quitados} ajuste(s) quitado(s). Efectivo en el próximo arranque.");
            return quitados;
        }

        /// <summary>Desactiva las aplicaciones de inicio en cada usuario de
        /// HKEY_USERS. <c>usuarios</c> cuenta las colmenas inspeccionadas (todas,
        /// aunque ya estén bien). Idempotente.</summary>
        public static int ApplyInicio(Action<string>? logInfo, Action<string>? logWarn, out int usuarios)
        {
            int vistos = 0;
            int cambios = PorCadaUsuario((sid, hive) =>
            {
                // The counter includes every hive that was visited, including those that needed no
                // change. It is only incremented, inside the callback.
                vistos++;
                int c = 0;
                foreach (var p in InicioUsuarioPrefs)
                    c += PonerDword(hive, p, sid, logInfo, logWarn);
                c += AprobacionInicio(sid, hive, desactivar: true, logInfo, logWarn);
                // The Store tasks are processed once for each visited SID, which means once per
                // user.
                c += TareasTienda(sid, desactivar: true, logInfo, logWarn);
                return c;
            }, logWarn);
            usuarios = vistos;
            if (cambios > 0)
                logInfo?.Invoke($"Inicio del tótem: {cambios} aplicación(es) de inicio desactivada(s); efectivo en el próximo arranque del equipo.");
            return cambios;
        }

        /// <summary>Revierte la desactivación: vuelve a dejar que esas apps
        /// arranquen.</summary>
        public static int RevertInicio(Action<string>? logInfo, Action<string>? logWarn)
        {
            int cambios = PorCadaUsuario((sid, hive) =>
            {
                int c = 0;
                foreach (var p in InicioUsuarioPrefs)
                    c += QuitarValor(hive, p, sid, logWarn);
                c += AprobacionInicio(sid, hive, desactivar: false, logInfo, logWarn);
                c += TareasTienda(sid, desactivar: false, logInfo, logWarn);
                return c;
            }, logWarn);
            logInfo?.Invoke($"Inicio del tótem REVERTIDO: {cambios} cambio(s). Efectivo en el próximo arranque.");
            return cambios;
        }

        // DWORD inexistente o con otro valor → lo pone y cuenta. Un fallo se
        // avisa una sola vez.
        private static int PonerDword(RegistryKey raiz, Politica p, string ambito, Action<string>? logInfo, Action<string>? logWarn)
        {
            try
            {
                // CreateSubKey creates any missing path, so the preference is written even on
                // profiles that never had the key.
                using var k = raiz.CreateSubKey(p.SubKey, writable: true);
                if (k is null)
                {
                    logWarn?.Invoke($"Inicio del tótem [{ambito}]: no se pudo abrir {p.SubKey}.");
                    return 0;
                }
                // A value that already equals the target returns 0, which keeps repeated runs from
                // counting or logging again.
                if (k.GetValue(p.Nombre) is int valor && valor == p.Valor) return 0;
                k.SetValue(p.Nombre, p.Valor, RegistryValueKind.DWord);
                logInfo?.Invoke($"Inicio del tótem [{ambito}]: {p.Motivo} → apagado ({p.Nombre}={p.Valor}).");
                return 1;
            }
            catch (Exception ex)
            {
                // The warning key combines the scope, subkey and value name, so the same failure
                // for a different user is still reported once for that user.
                WarnUnaVez(ambito + "|" + p.SubKey + "|" + p.Nombre, $"Inicio del tótem [{ambito}]: falló {p.Nombre}: {ex.Message}", logWarn);
                return 0;
            }
        }

        private static int QuitarValor(RegistryKey raiz, Politica p, string ambito, Action<string>? logWarn)
        {
            try
            {
                using var k = raiz.OpenSubKey(p.SubKey, writable: true);
                // A missing key or value counts as nothing to undo.
                if (k?.GetValue(p.Nombre) == null) return 0;
                k.DeleteValue(p.Nombre, throwOnMissingValue: false);
                return 1;
            }
            catch (Exception ex) { logWarn?.Invoke($"Inicio del tótem [{ambito}]: no se pudo revertir {p.Nombre}: {ex.Message}"); return 0; }
        }

        /// <summary>Apaga o reactiva cada entrada Run de la lista en
        /// Aplicaciones de inicio (StartupApproved): flag = primer byte 0x03
        /// (bloqueada) ↔ 0x02 (aprobada); al bloquear, la hora (8 bytes desde el
        /// offset 4) = ahora.</summary>
        private static int AprobacionInicio(string sid, RegistryKey hive, bool desactivar, Action<string>? logInfo, Action<string>? logWarn)
        {
            int cambios = 0;
            using var raizHklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // The names come from two places: the user's own Run key, and the machine-wide Run key
            // read through the 64-bit view. Machine entries are approved per user in the "Run"
            // subkey of that user's hive ("Run32" is for 32-bit entries), so every user gets a
            // separate decision for the same HKLM entry.
            foreach (var (raiz, sufijo) in new[] { (hive, "Run"), (raizHklm, "Run") })
            {
                string[] nombres;
                try
                {
                    using var soft = raiz.OpenSubKey(RunKey);
                    nombres = soft?.GetValueNames() ?? Array.Empty<string>();
                }
                catch
                {
                    // If a Run key can't be read, only that source is skipped. The other source is
                    // still processed.
                    continue;
                }
                foreach (var nombre in nombres)
                {
                    if (!InicioRunPrefijos.Any(pref => nombre.StartsWith(pref, StringComparison.OrdinalIgnoreCase))) continue;
                    try
                    {
                        // The approval key is always created in the user hive, even when the Run
                        // name came from HKLM.
                        using var ap = hive.CreateSubKey(StartupApprovedKey + sufijo, writable: true);
                        if (ap is null) continue;
                        var flags = ap.GetValue(nombre) as byte[];
                        // Only bit 0x01 of the first byte is tested, so both 0x03 and any other
                        // odd flag count as blocked. A missing or empty value counts as approved,
                        // so reactivating an entry that was never touched writes nothing.
                        bool bloqueada = flags is { Length: > 0 } && (flags[0] & 0x01) == 0x01;
                        if (bloqueada == desactivar) continue; // ya en el estado pedido
                        // The value is rebuilt as 12 bytes: the flag in byte 0, bytes 1 to 3 zero,
                        // and the timestamp in bytes 4 to 11. When reactivating, the timestamp
                        // stays zero.
                        var nuevo = new byte[12];
                        nuevo[0] = (byte)(desactivar ? 0x03 : 0x02);
                        // ToFileTimeUtc gives a 64-bit count of 100 ns ticks since 1601.
                        // BitConverter writes it in machine byte order, which is little-endian on
                        // Windows, so it fills exactly the 8 bytes starting at offset 4.
                        if (desactivar) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(nuevo, 4);
                        ap.SetValue(nombre, nuevo, RegistryValueKind.Binary);
                        cambios++;
                        logInfo?.Invoke($"Inicio del tótem [{sid}]: \"{nombre}\" {(desactivar ? "desactivada" : "reactivada")} en Aplicaciones de inicio.");
                    }
                    catch (Exception ex)
                    {
                        WarnUnaVez(sid + "|inicio|" + nombre, $"Inicio del tótem [{sid}]: no se pudo cambiar \"{nombre}\": {ex.Message}", logWarn);
                    }
                }
            }
            return cambios;
        }

        /// <summary>Apaga o reactiva las tareas de inicio de la Tienda (State por
        /// tarea: habilitada → 1 al desactivar; 1 → 2 al reactivar) de los paquetes
        /// de la lista en este hive.</summary>
        private static int TareasTienda(string sid, bool desactivar, Action<string>? logInfo, Action<string>? logWarn)
        {
            int cambios = 0;
            try
            {
                using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
                // Store tasks sit in the user's companion "_Classes" hive, not in the hive passed
                // to the callback. The path is therefore rebuilt from the SID, and the caller's
                // hive key is not used.
                using var schedule = users.OpenSubKey(sid + "_Classes\\" + SystemAppDataKey, writable: true);
                if (schedule is null) return 0;
                foreach (var paquete in schedule.GetSubKeyNames())
                {
                    if (!InicioPaquetePrefijos.Any(pref => paquete.StartsWith(pref, StringComparison.OrdinalIgnoreCase))) continue;
                    using var pk = schedule.OpenSubKey(paquete, writable: true);
                    if (pk is null) continue;
                    foreach (var tarea in pk.GetSubKeyNames())
                    {
                        try
                        {
                            using var tk = pk.OpenSubKey(tarea, writable: true);
                            // A task with no State, or with a State that is not a DWORD, is
                            // skipped without a warning.
                            if (tk?.GetValue("State") is not int st) continue;
                            // Disabling moves only the enabled states 2 and 4 to 1. Reactivating
                            // moves only 1 back to 2. Any other State value is left as it is, so a
                            // task that was enabled by policy comes back as plain enabled.
                            bool cambiar = desactivar
                                ? st is 2 or 4 // Enabled/EnabledByPolicy
                                : st == 1;     // DisabledByUser
                            if (!cambiar) continue;
                            tk.SetValue("State", desactivar ? 1 : 2, RegistryValueKind.DWord);
                            cambios++;
                            logInfo?.Invoke($"Inicio del tótem [{sid}]: tarea de inicio de {paquete} {(desactivar ? "desactivada" : "reactivada")}.");
                        }
                        catch (Exception ex)
                        {
                            // The warning key covers the whole package, so several failing tasks
                            // in one package produce a single warning.
                            WarnUnaVez(sid + "|tienda|" + paquete, $"Inicio del tótem [{sid}]: no se pudo cambiar {paquete}: {ex.Message}", logWarn);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WarnUnaVez(sid + "|tienda", $"Inicio del tótem [{sid}]: tareas de la Tienda inaccesibles: {ex.Message}", logWarn);
            }
            return cambios;
        }

        private static int AplicarMaquina(Action<string>? logInfo, Action<string>? logWarn)
        {
            int cambios = 0;
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                foreach (var p in MaquinaPolicies)
                {
                    try
                    {
                        using var k = hklm.CreateSubKey(p.SubKey, writable: true);
                        if (k is null)
                        {
                            logWarn?.Invoke($"Bloqueo del tótem: no se pudo abrir HKLM\\{p.SubKey}.");
                            continue;
                        }
                        // The comparison is by type and value. A value that is missing, holds a
                        // different number, or is stored as a non-DWORD type is rewritten as a
                        // DWORD and counted.
                        if (k.GetValue(p.Nombre) is int valor && valor == p.Valor) continue;
                        k.SetValue(p.Nombre, p.Valor, RegistryValueKind.DWord);
                        cambios++;
                        logInfo?.Invoke($"Bloqueo del tótem: {p.Motivo} → deshabilitado (HKLM {p.Nombre}={p.Valor}).");
                    }
                    catch (Exception ex) { WarnUnaVez("HKLM|" + p.SubKey + "|" + p.Nombre, "Bloqueo del tótem: falló " + p.Nombre + ": " + ex.Message, logWarn); }
                }
            }
            catch (Exception ex) { logWarn?.Invoke($"Bloqueo del tótem: no se pudo abrir HKLM: {ex.Message}"); }
            return cambios;
        }

        // Política de MÁQUINA para Chrome: concede el acceso a la red local al
        // origen del visor, así no aparece el prompt de consentimiento.
        private static int AplicarChromeLna(Action<string>? logInfo, Action<string>? logWarn)
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var k = hklm.CreateSubKey(ChromeLnaSubKey, writable: true);
                if (k is null)
                {
                    logWarn?.Invoke($"Bloqueo del tótem: no se pudo abrir HKLM\\{ChromeLnaSubKey}.");
                    return 0;
                }
                // The value is rewritten only when it differs from the expected string, so
                // repeated runs count 0.
                if (k.GetValue(ChromeLnaNombre) as string == ChromeLnaValor) return 0;
                k.SetValue(ChromeLnaNombre, ChromeLnaValor, RegistryValueKind.String);
                logInfo?.Invoke($"Bloqueo del tótem: permiso de red local de Chrome auto-concedido a {ChromeLnaValor} (sin prompt en el visor).");
                return 1;
            }
            catch (Exception ex) { WarnUnaVez("HKLM|" + ChromeLnaSubKey, $"Bloqueo del tótem: falló la política LNA de Chrome: {ex.Message}", logWarn); return 0; }
        }

        private static int AplicarUsuario(string sid, RegistryKey hive, Action<string>? logInfo, Action<string>? logWarn)
        {
            int cambios = 0;
            foreach (var p in UsuarioPolicies)
            {
                try
                {
                    // The user policy path is created inside the hive root, so it applies to that
                    // SID only.
                    using var k = hive.CreateSubKey(p.SubKey, writable: true);
                    if (k is null)
                    {
                        logWarn?.Invoke($"Bloqueo del tótem [{sid}]: no se pudo abrir {p.SubKey}.");
                        continue;
                    }
                    if (k.GetValue(p.Nombre) is int valor && valor == p.Valor) continue;
                    k.SetValue(p.Nombre, p.Valor, RegistryValueKind.DWord);
                    cambios++;
                    logInfo?.Invoke($"Bloqueo del tótem [{sid}]: {p.Motivo} → deshabilitado ({p.Nombre}={p.Valor}).");
                }
                catch (Exception ex)
                {
                    // The warning is keyed by SID, subkey and value name, so a failing user does
                    // not silence the same warning for another user.
                    WarnUnaVez(sid + "|" + p.SubKey + "|" + p.Nombre, $"Bloqueo del tótem [{sid}]: falló {p.Nombre}: {ex.Message}", logWarn);
                }
            }
            return cambios;
        }

        /// <summary>Recorre las colmenas de usuario cargadas en HKEY_USERS
        /// (S-1-5-21-* no-_Classes) y aplica <paramref name="fn"/> a cada una.</summary>
        private static int PorCadaUsuario(Func<string, RegistryKey, int> fn, Action<string>? logWarn)
        {
            int cambios = 0;
            try
            {
                using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
                foreach (var sid in users.GetSubKeyNames())
                {
                    // Only S-1-5-21 SIDs are visited, which are local and domain accounts. System
                    // SIDs such as S-1-5-18 and .DEFAULT are skipped. The matching "_Classes"
                    // hives are excluded so that each user is counted once. Users who are not
                    // logged on have no loaded hive and are not touched.
                    if (!sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase) ||
                        sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        using var hive = users.OpenSubKey(sid, writable: true);
                        if (hive is null) continue;
                        // An exception thrown by the callback is caught here. It costs only that
                        // user's changes, and the remaining SIDs are still processed.
                        cambios += fn(sid, hive);
                    }
                    catch (Exception ex) { logWarn?.Invoke($"Bloqueo del tótem [{sid}]: colmena inaccesible: {ex.Message}"); }
                }
            }
            catch (Exception ex) { logWarn?.Invoke($"Bloqueo del tótem: no se pudo recorrer HKEY_USERS: {ex.Message}"); }
            return cambios;
        }
    }
}
