using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrivaVex.Thermal.Services;

/// <summary>
/// Keeps finished diagnostic sessions on this PC, one AES-256-GCM encrypted file each under
/// <c>%LocalAppData%\PrivaVex\Sessions</c>, keyed by a password (the technician's password hash).
/// A file holds the salt, the nonce, the tag and then the encrypted JSON record.
/// </summary>
public sealed class LocalSessionArchiveService
{
    private const string FileExtension = ".pvsession";
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 100_000;

    private readonly string _directory;

    /// <summary>Uses the archive folder under the user's local application data.</summary>
    public LocalSessionArchiveService()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivaVex", "Sessions"))
    {
    }

    /// <summary>Uses <paramref name="directory"/> as the archive folder.</summary>
    internal LocalSessionArchiveService(string directory)
    {
        _directory = directory;
    }

    /// <summary>Encrypts <paramref name="record"/> with <paramref name="password"/> and writes it.</summary>
    public async Task SaveSessionAsync(ArchivedSessionRecord record, string password, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        var plain = JsonSerializer.SerializeToUtf8Bytes(record);

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(DeriveKey(password, salt), TagSize))
        {
            aes.Encrypt(nonce, plain, cipher, tag);
        }

        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, $"{record.CreatedAt:yyyyMMdd-HHmmss}_{record.Id}{FileExtension}");
        await File.WriteAllBytesAsync(path, [.. salt, .. nonce, .. tag, .. cipher], ct);
    }

    /// <summary>
    /// The sessions <paramref name="password"/> opens, newest first. Files saved under another
    /// password, or damaged, are left out.
    /// </summary>
    public async Task<IReadOnlyList<ArchivedSessionRecord>> ListSessionsAsync(string password, CancellationToken ct = default)
    {
        var sessions = new List<ArchivedSessionRecord>();
        if (string.IsNullOrEmpty(password) || !Directory.Exists(_directory))
        {
            return sessions;
        }

        foreach (var path in Directory.EnumerateFiles(_directory, "*" + FileExtension))
        {
            var data = await File.ReadAllBytesAsync(path, ct);
            if (data.Length < SaltSize + NonceSize + TagSize)
            {
                continue;
            }

            var salt = data.AsSpan(0, SaltSize);
            var nonce = data.AsSpan(SaltSize, NonceSize);
            var tag = data.AsSpan(SaltSize + NonceSize, TagSize);
            var cipher = data.AsSpan(SaltSize + NonceSize + TagSize);
            var plain = new byte[cipher.Length];
            try
            {
                using var aes = new AesGcm(DeriveKey(password, salt), TagSize);
                aes.Decrypt(nonce, cipher, tag, plain);
                if (JsonSerializer.Deserialize<ArchivedSessionRecord>(plain) is { } record)
                {
                    sessions.Add(record);
                }
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException)
            {
                // Another technician's key, or a damaged file.
            }
        }

        return sessions.OrderByDescending(s => s.CreatedAt).ToList();
    }

    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
}
