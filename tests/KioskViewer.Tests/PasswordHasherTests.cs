/*
 * Checks that a MAC made with a key derived from the right password, using the same salt and
 * iteration count, verifies against the agent's key, and that one from another password does not.
 */
using KioskViewer.Config;
using Xunit;

namespace KioskViewer.Tests;

public class PasswordHasherTests
{
    [Fact]
    public void Mac_of_the_right_password_verifies_and_a_wrong_one_does_not()
    {
        var salt = PasswordHasher.NewSalt();
        var nonce = PasswordHasher.NewSalt();
        var agentKey = PasswordHasher.DeriveKey("clave-1", salt, 1000);

        Assert.Equal(PasswordHasher.KeySize, agentKey.Length);
        Assert.True(PasswordHasher.VerifyMac(agentKey, nonce, PasswordHasher.ComputeMac(PasswordHasher.DeriveKey("clave-1", salt, 1000), nonce)));
        Assert.False(PasswordHasher.VerifyMac(agentKey, nonce, PasswordHasher.ComputeMac(PasswordHasher.DeriveKey("clave-2", salt, 1000), nonce)));
    }
}
