/*
 * Turns a password into a random 16-byte salt and a 32-byte PBKDF2-SHA256 key of 100,000
 * iterations, both kept as Base64. Verify derives again with the stored salt and compares.
 * CreateHash and Verify both go through Derive, so any change to the iteration count or the hash
 * size stops every stored hash from matching.
 */
using System.Security.Cryptography;

namespace OrganizadorProyectos.Services;

internal sealed record PasswordHash(string SaltBase64, string HashBase64);

/// <summary>
/// Salted PBKDF2 (SHA-256) hashes for the login password.
/// </summary>
internal static class PasswordService
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 100_000;

    public static PasswordHash CreateHash(string password)
    {
        var salt = new byte[SaltSize];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(salt);
        }

        return new PasswordHash(Convert.ToBase64String(salt), Convert.ToBase64String(Derive(password, salt)));
    }

    public static bool Verify(string password, string salt, string hash)
    {
        // A blank salt or hash fails at once, without deriving anything.
        if (string.IsNullOrWhiteSpace(salt) || string.IsNullOrWhiteSpace(hash))
        {
            return false;
        }

        byte[] expected;
        byte[] actual;
        try
        {
            expected = Convert.FromBase64String(hash);
            actual = Derive(password, Convert.FromBase64String(salt));
        }
        catch (FormatException)
        {
            return false;
        }

        // Compares every byte whatever the first difference, so the time taken tells nothing.
        var difference = expected.Length ^ actual.Length;
        // Keys of different lengths already differ through the XOR of their lengths, so only the
        // shared bytes need comparing.
        for (var index = 0; index < Math.Min(expected.Length, actual.Length); index++)
        {
            difference |= expected[index] ^ actual[index];
        }

        return difference == 0;
    }

    private static byte[] Derive(string password, byte[] salt)
    {
        // A null password derives as the empty string.
        using var pbkdf2 = new Rfc2898DeriveBytes(password ?? string.Empty, salt, Iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(HashSize);
    }
}
