using System.Security.Cryptography;
using System.Text;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// The technician's unlock state, shared by every OBLAVIO AI window of the process. It holds
/// only the SHA-256 hash of the technician password, which the gateway checks and which keys the
/// local session archive.
/// </summary>
public static class TechnicianAuthSession
{
    private static readonly object Sync = new();
    private static string _authenticatedHash = string.Empty;

    /// <summary>True while a technician password hash is held.</summary>
    public static bool IsAuthenticated => !string.IsNullOrEmpty(AuthenticatedHash);

    /// <summary>The hash of the unlocking password; empty while locked.</summary>
    public static string AuthenticatedHash
    {
        get
        {
            lock (Sync)
            {
                return _authenticatedHash;
            }
        }
    }

    /// <summary>Holds <paramref name="passwordHash"/> as the session's hash.</summary>
    public static void Authenticate(string passwordHash)
    {
        lock (Sync)
        {
            _authenticatedHash = passwordHash ?? string.Empty;
        }
    }

    /// <summary>Locks the session: the hash is dropped.</summary>
    public static void Clear() => Authenticate(string.Empty);

    /// <summary>The lower-case hex SHA-256 of <paramref name="password"/> (UTF-8).</summary>
    public static string HashPassword(string password)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
}
