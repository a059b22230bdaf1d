/*
 * The .dtsx container: a payload encrypted under a password. Layout (version 1):
 *
 *   "DTSX" (4 bytes) | version (1 byte) | salt (16) | nonce (12) | tag (16) | ciphertext
 *
 * The key is derived from the password with PBKDF2-HMAC-SHA256 over the salt, and the payload is
 * sealed with AES-256-GCM; the magic, version, salt and nonce are bound in as associated data, so
 * a changed header fails like a changed ciphertext. Every Encrypt draws a new salt and nonce.
 * TryDecrypt tells apart a file that isn't a .dtsx at all, one from a newer version, and one whose
 * password is wrong or whose bytes were damaged (GCM can't tell those two apart, by design).
 */
using System.Security.Cryptography;
using System.Text;

namespace DirtyTS.Core.Backup;

/// <summary>Password-based encryption of a .dtsx file's payload.</summary>
public static class DtsxEnvelope
{
    private static ReadOnlySpan<byte> Magic => "DTSX"u8;
    private const byte CurrentVersion = 1;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 600_000;

    private const int VersionAt = 4;
    private const int SaltAt = VersionAt + 1;
    private const int NonceAt = SaltAt + SaltSize;
    private const int TagAt = NonceAt + NonceSize;
    private const int HeaderSize = TagAt + TagSize;

    /// <summary>Encrypts <paramref name="payload"/> under <paramref name="password"/> into the bytes of
    /// a .dtsx file.</summary>
    public static byte[] Encrypt(byte[] payload, string password)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(password);
        var file = new byte[HeaderSize + payload.Length];
        Magic.CopyTo(file);
        file[VersionAt] = CurrentVersion;
        RandomNumberGenerator.Fill(file.AsSpan(SaltAt, SaltSize));
        RandomNumberGenerator.Fill(file.AsSpan(NonceAt, NonceSize));

        byte[] key = DeriveKey(password, file.AsSpan(SaltAt, SaltSize));
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(file.AsSpan(NonceAt, NonceSize), payload, file.AsSpan(HeaderSize),
                file.AsSpan(TagAt, TagSize), file.AsSpan(0, TagAt));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        return file;
    }

    /// <summary>
    /// Decrypts a .dtsx file. False with <see cref="DtsxError.NotDtsx"/> when the bytes don't start
    /// like one or are too short to hold its header, <see cref="DtsxError.UnsupportedVersion"/> when a
    /// newer version wrote it, and <see cref="DtsxError.WrongPasswordOrDamaged"/> when the password
    /// doesn't open it or the bytes were changed. <paramref name="json"/> is empty unless true.
    /// </summary>
    public static bool TryDecrypt(byte[] file, string password, out byte[] json, out DtsxError error)
    {
        json = [];
        if (file is null || file.Length <= VersionAt || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            error = DtsxError.NotDtsx;
            return false;
        }
        byte version = file[VersionAt];
        if (version > CurrentVersion)
        {
            error = DtsxError.UnsupportedVersion;
            return false;
        }
        // Version 0 was never written.
        if (version < CurrentVersion || file.Length < HeaderSize)
        {
            error = DtsxError.NotDtsx;
            return false;
        }

        byte[] key = DeriveKey(password ?? "", file.AsSpan(SaltAt, SaltSize));
        var plain = new byte[file.Length - HeaderSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(file.AsSpan(NonceAt, NonceSize), file.AsSpan(HeaderSize), file.AsSpan(TagAt, TagSize),
                plain, file.AsSpan(0, TagAt));
        }
        catch (CryptographicException)
        {
            // AesGcm clears the output when the tag doesn't match.
            error = DtsxError.WrongPasswordOrDamaged;
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
        json = plain;
        error = DtsxError.None;
        return true;
    }

    private static byte[] DeriveKey(string password, ReadOnlySpan<byte> salt)
    {
        byte[] secret = Encoding.UTF8.GetBytes(password);
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }
}
