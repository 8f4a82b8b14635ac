using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using WorkerServiceTotem.Config;

namespace WorkerServiceTotem.Infrastructure;

/// <summary>
/// Identidad del equipo: MAC (anclada por el Centre o detectada), DeviceId de la instalación,
/// versión del agente y el blob de identificadores que el front manda al backend.
/// </summary>
public sealed class SystemInfo
{
    public SystemInfo(IOptions<AgentOptions> opt, ILogger<SystemInfo> log)
    {
        var workDir = opt.Value.ResolvedWorkDir;
        Directory.CreateDirectory(workDir);
        // Carga el mac.anchor persistido antes de que nadie pida la MAC.
        MacHelper.Initialize(workDir);
        DeviceId = DeviceIdStore.GetOrCreate(workDir, log);
    }

    /// <summary>MAC primaria; "UNKNOWN" mientras no se detecta ninguna.</summary>
    public string Mac => MacHelper.GetPrimaryMac();

    public string DeviceId { get; }

    public string GetVersion() => AgentInfo.GetAgentVersion();

    public Task<Identity> GetIdentityAsync(CancellationToken ct) => Task.Run(() =>
    {
        // WMI tarda en frío; corre fuera del hilo de la petición y queda en caché.
        WmiSystemHardware.EnsureInitialized();
        return new Identity(
            DeviceId, Mac, ReadMachineGuid(), Environment.MachineName,
            WmiSystemHardware.GetSystemProductUuid(), WmiSystemHardware.GetBaseBoardSerial(),
            WmiSystemHardware.GetBiosSerial(), WmiSystemHardware.GetBaseBoardManufacturer(),
            WmiSystemHardware.GetBaseBoardProduct(), GetVersion());
    }, ct);

    /// <summary>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid; "" fuera de Windows o si falla.</summary>
    private static string ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { return ""; }
    }

    public sealed record Identity(
        string DeviceId, string Mac, string MachineGuid, string MachineName,
        string SystemProductUuid, string BaseBoardSerial, string BiosSerial,
        string BaseBoardManufacturer, string BaseBoardProduct, string AgentVersion);
}
