using System.Globalization;
using System.Security.Cryptography;
using Monitor.Application.Users;

namespace Monitor.Infrastructure.Security;

/// <summary>
/// Stored text is "PBKDF2-SHA256$iterations$salt$hash" (Base64), so a later change of the
/// iteration count still verifies hashes written before it.
/// </summary>
public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const string Prefix = "PBKDF2-SHA256";
    /// <summary>
    /// Changing this affects only new hashes, because Verify uses the count stored in each hash.
    /// </summary>
    private const int Iterations = 600_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public string Hash(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        // A fresh salt on every call, so the same password hashes differently each time.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return string.Join('$', Prefix, Iterations.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt), Convert.ToBase64String(hash));
    }

    public bool Verify(string password, string passwordHash)
    {
        ArgumentNullException.ThrowIfNull(password);
        // A null or malformed stored hash gives false instead of an exception. Only a null
        // password throws.
        string[] parts = passwordHash?.Split('$') ?? [];
        // NumberStyles.None rejects signs and spaces, e.g. "+600000" or " 600000".
        if (parts.Length != 4 || parts[0] != Prefix
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int iterations)
            || iterations <= 0)
        {
            return false;
        }

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // An empty salt or a hash of another length can never match, so no derivation is run.
        if (salt.Length == 0 || expected.Length != HashBytes) return false;
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, HashBytes);
        // Fixed-time comparison, so the time taken does not reveal how many leading bytes match.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
