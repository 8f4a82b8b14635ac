using System.Security.Cryptography;

namespace KioskViewer.Config;

public static class PasswordHasher
{
    public const int DefaultIterations = 100_000;
    public const int SaltSize = 16;
    public const int KeySize = 32;

    public static byte[] NewSalt()
    {
        var s = new byte[SaltSize];
        RandomNumberGenerator.Fill(s);
        return s;
    }

    /// <summary>AuthKey: PBKDF2-SHA256 de 32 bytes.</summary>
    public static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, KeySize);

    /// <summary>MAC del desafío: HMAC-SHA256(authKey, nonce).</summary>
    public static byte[] ComputeMac(byte[] authKey, byte[] nonce) =>
        HMACSHA256.HashData(authKey, nonce);

    public static bool VerifyMac(byte[] authKey, byte[] nonce, byte[] mac) =>
        CryptographicOperations.FixedTimeEquals(ComputeMac(authKey, nonce), mac);
}
