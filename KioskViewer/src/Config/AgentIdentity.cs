using System;
using System.Security.Cryptography;

namespace KioskViewer.Config;

public static class AgentIdentity
{
    /// <summary>
    /// 30 symbols and a byte has 256 values, so the modulo leaves the first 16 symbols slightly
    /// more likely.
    /// </summary>
    const string Alphabet = "ABCDEFGHJKMNPQRSTVWXYZ23456789"; // 30 chars, sin 0/1/I/L/O/U

    /// <summary>ID: KV-XXXX-XXXX.</summary>
    public static string NewAgentId() => $"KV-{Block(4)}-{Block(4)}";

    /// <summary>
    /// 10 characters from 30 symbols is roughly 49 bits.
    /// </summary>
    public static string NewPassword() => Block(10);

    private static string Block(int n)
    {
        Span<byte> b = stackalloc byte[n];
        RandomNumberGenerator.Fill(b);
        var c = new char[n];
        for (int i = 0; i < n; i++) c[i] = Alphabet[b[i] % Alphabet.Length];
        return new string(c);
    }
}
