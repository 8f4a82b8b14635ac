using System;
using System.IO;
using System.Text.Json;

namespace KioskViewer.Config;

public static class SettingsStore
{
    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    static string AgentDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KioskViewer");
    static string AgentPath => Path.Combine(AgentDir, "agent.json");

    static string ViewerDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KioskViewer");
    static string ViewerPath => Path.Combine(ViewerDir, "viewer.json");

    /// <summary>Carga o crea la identidad. plainPassword != null sólo al crearla (se muestra 1 vez).</summary>
    public static (AgentSettings Settings, string? plainPassword) LoadOrCreateAgent()
    {
        try
        {
            // A file that cannot be parsed, or has an empty AgentId, leads to a new identity and
            // password that overwrite the old ones; a file that cannot be read throws, so the
            // stored identity is kept.
            if (File.Exists(AgentPath))
            {
                var existing = JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(AgentPath));
                if (existing != null && !string.IsNullOrEmpty(existing.AgentId)) return (existing, null);
            }
        }
        catch (JsonException) { /* corrupto: se regenera */ }

        var s = new AgentSettings
        {
            AgentId = AgentIdentity.NewAgentId(),
            AuthIterations = PasswordHasher.DefaultIterations,
            CreatedUtc = DateTimeOffset.UtcNow.ToString("o"),
        };
        var pass = AgentIdentity.NewPassword();
        // Must run before SaveAgent so the salt and key are written out together; the plain
        // password is only returned and never saved.
        SetPassword(s, pass);
        SaveAgent(s);
        return (s, pass);
    }

    public static void SetPassword(AgentSettings s, string password)
    {
        // A fresh salt on every call, so setting the same password again gives a different key.
        var salt = PasswordHasher.NewSalt();
        s.AuthSalt = Convert.ToBase64String(salt);
        // Uses the iterations stored in the settings, which have to be set before this call.
        s.AuthKey = Convert.ToBase64String(PasswordHasher.DeriveKey(password, salt, s.AuthIterations));
    }

    public static void SaveAgent(AgentSettings s)
    {
        Directory.CreateDirectory(AgentDir);
        // Failures are not caught here; they reach the caller, including during identity creation.
        File.WriteAllText(AgentPath, JsonSerializer.Serialize(s, JsonOpts));
    }

    public static ViewerSettings LoadViewer()
    {
        try
        {
            if (File.Exists(ViewerPath))
            {
                var v = JsonSerializer.Deserialize<ViewerSettings>(File.ReadAllText(ViewerPath));
                if (v != null) return v;
            }
        }
        catch { }
        return new ViewerSettings();
    }

    public static void SaveViewer(ViewerSettings s)
    {
        try
        {
            Directory.CreateDirectory(ViewerDir);
            File.WriteAllText(ViewerPath, JsonSerializer.Serialize(s, JsonOpts));
        }
        catch { }
    }
}
