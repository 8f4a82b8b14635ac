using System;

namespace KioskViewer.Config;

public sealed class AgentSettings
{
    public string AgentId { get; set; } = "";
    public string AuthSalt { get; set; } = "";
    public string AuthKey { get; set; } = "";
    /// <summary>
    /// Loaded files keep their own iteration count, so old keys are still derived the same way.
    /// </summary>
    public int AuthIterations { get; set; } = PasswordHasher.DefaultIterations;
    public string RelayUrl { get; set; } = "";
    public string CreatedUtc { get; set; } = "";

    public bool HasPassword => !string.IsNullOrEmpty(AuthKey);
    /// <summary>
    /// Throws FormatException if the stored text is not valid Base64.
    /// </summary>
    public byte[] AuthKeyBytes => Convert.FromBase64String(AuthKey);
    public byte[] AuthSaltBytes => Convert.FromBase64String(AuthSalt);
}

public sealed class ViewerSettings
{
    public string AgentId { get; set; } = "";
    public string Password { get; set; } = "";
    public string RelayUrl { get; set; } = "";
}
