using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WorkerServiceTotem.Config;

namespace WorkerServiceTotem.Infrastructure
{
    /// <summary>
    /// Aplica el bloqueo del sistema del tótem en el arranque y lo reaplica periódicamente,
    /// para reponer lo que otra aplicación o una actualización haya restaurado. Si el bloqueo
    /// está desactivado por configuración, lo revierte una vez y termina. Cada mensaje de
    /// aplicación o reversión se registra mediante el log que recibe.
    /// </summary>
    public sealed class KioskOsHardeningService : BackgroundService
    {
        private readonly IConfiguration _cfg;
        private readonly AgentOptions _opt;
        private readonly ILogger<KioskOsHardeningService> _log;

        public KioskOsHardeningService(IConfiguration cfg, IOptions<AgentOptions> opt, ILogger<KioskOsHardeningService> log)
        {
            _cfg = cfg; _opt = opt.Value; _log = log;
        }

        // Pasadas escalonadas al arrancar y despues el periodo normal.
        private static readonly TimeSpan[] Escalonado =
        {
            TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10),
        };
        private static readonly TimeSpan Periodo = TimeSpan.FromMinutes(30);
        // S-04: la limpieza de inicio se ejecuta UNA vez por version del agente; la marca
        // guarda la version con la que ya se ejecuto.
        private static bool MarcaCoincide(string marca, string version)
        {
            // Any read error counts as no match, so cleanup runs again rather than being skipped.
            // Trim keeps a trailing newline in the mark from breaking the comparison.
            try { return System.IO.File.Exists(marca) && System.IO.File.ReadAllText(marca).Trim() == version; }
            catch { return false; }
        }

        // Solo se marca hecho cuando la limpieza llego a ejecutarse de verdad (h > 0): si
        // fallo, se reintenta en la siguiente pasada.
        private void EscribirMarca(string marca, string version)
        {
            try
            {
                // WorkDir may not exist yet on a first run, so the folder is created before the
                // mark is written.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(marca)!);
                System.IO.File.WriteAllText(marca, version);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Inicio del tótem: no se pudo guardar la marca de limpieza (se repetiría en el próximo arranque).");
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Por defecto ACTIVADO. Si esta desactivado, se revierte el bloqueo y el servicio termina.
            if (!(_cfg.GetValue<bool?>("OsHardening:Enabled") ?? true))
            {
                try
                {
                    KioskOsHardeningHelper.Revert(msg => _log.LogInformation("{Msg}", msg),
                                                  msg => _log.LogWarning("{Msg}", msg));
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Bloqueo del tótem: la reversión falló (no crítico).");
                }
                // When hardening is disabled, the service ends after one revert and nothing is
                // reapplied until the next start.
                return;
            }

            // S-04: la limpieza de inicio se aplica UNA vez por version del agente (marca en
            // WorkDir). Solo si se desactiva explicitamente se revierte.
            var inicioCfg = _cfg.GetValue<bool?>("OsHardening:StartupCleanup"); bool inicioDesactivado = inicioCfg == false; // v3.6.18: default ON (antes OFF)
            var marca = System.IO.Path.Combine(_opt.ResolvedWorkDir, "inicio-limpieza.version");
            var version = AgentInfo.GetAgentVersion();
            // Only an explicit false disables cleanup; a missing key counts as enabled. Example: a
            // mark holding "3.6.17" with agent version "3.6.18" leaves cleanup pending again.
            bool limpiezaPendiente = !inicioDesactivado && !MarcaCoincide(marca, version);
            if (inicioDesactivado)
            {
                // RevertInicio runs on every start while cleanup is disabled, not once per
                // version.
                try { KioskOsHardeningHelper.RevertInicio(msg => _log.LogInformation("{Msg}", msg),
                                                          msg => _log.LogWarning("{Msg}", msg)); }
                catch (Exception ex) { _log.LogWarning(ex, "Inicio del tótem: la reversión falló (no crítico)."); }
            }

            int pasada = 0;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Apply runs on every pass, even after cleanup is done. If it throws, cleanup
                    // is skipped for that pass and retried on the next one.
                    KioskOsHardeningHelper.Apply(msg => _log.LogInformation("{Msg}", msg),
                                                 msg => _log.LogWarning("{Msg}", msg));
                    if (limpiezaPendiente)
                    {
                        KioskOsHardeningHelper.ApplyInicio(msg => _log.LogInformation("{Msg}", msg),
                                                           msg => _log.LogWarning("{Msg}", msg),
                                                           out int h);
                        // With h <= 0 the cleanup stays pending and is retried on the next pass.
                        // If writing the mark fails, that is only logged, so the next start
                        // repeats the cleanup.
                        if (h > 0)
                        {
                            limpiezaPendiente = false;
                            EscribirMarca(marca, version);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Bloqueo del tótem: la aplicación falló (no crítico).");
                }
                // Waits are 30 s, 2 min and 10 min, then 30 min each. Passes therefore run at
                // about 0 s, 30 s, 2.5 min, 12.5 min, 42.5 min and so on.
                var espera = pasada < Escalonado.Length ? Escalonado[pasada] : Periodo;
                pasada++;
                // Cancellation during the wait ends the loop without propagating the exception.
                try { await Task.Delay(espera, stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
