/*
 * STAND-IN for System.Security.Cryptography.ProtectedData (Windows DPAPI), compiled into the core
 * only where the build is not on Windows, where DPAPI does not exist. It keeps the same Protect and
 * Unprotect calls and really encrypts for the current user: AES-GCM under a random 256-bit key kept
 * in a file in the user's profile that only that user may read. The optional entropy is bound in as
 * associated data. Only CurrentUser scope is offered, as only that is called.
 */
namespace System.Security.Cryptography;

/// <summary>Where DPAPI would tie the secret: only the current user here.</summary>
public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

/// <summary>Encrypts data so only the current user on this machine can decrypt it.</summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    /// <summary>Encrypts <paramref name="userData"/> for the current user.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    /// <summary>Decrypts what <see cref="Protect"/> made; throws CryptographicException when the
    /// data is damaged, was made for another user, or the entropy differs.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    // The user's key: read from the profile, or made once and written readable by its owner only.
    private static byte[] UserKey()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dirtyts-dpapi");
        var file = Path.Combine(dir, "user.key");
        lock (KeyLock)
        {
            if (File.Exists(file)) return File.ReadAllBytes(file);
            Directory.CreateDirectory(dir);
            var key = RandomNumberGenerator.GetBytes(32);
            var side = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = new FileStream(side, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                stream.Write(key);
            }
            try { File.Move(side, file); }
            catch (IOException) { File.Delete(side); return File.ReadAllBytes(file); }
            return key;
        }
    }
}
