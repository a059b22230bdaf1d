/*
 * Opens a private key file with SSH.NET, telling a missing or wrong passphrase apart from any other
 * failure: SSH.NET says so only for a missing passphrase on some formats, and a wrong one fails
 * with whatever the decryption tripped on. A key counts as encrypted when SSH.NET asks for a
 * passphrase without one, or when its PEM text says ENCRYPTED (PKCS#8 and legacy PEM keys).
 */
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DirtyTS.Core.Ssh;

/// <summary>Loads the private key of an SSH connection.</summary>
public static class SshKeyLoader
{
    /// <summary>The key at <paramref name="path"/>, unlocked with <paramref name="passphrase"/>
    /// (null or empty for none). The caller disposes it.</summary>
    /// <exception cref="FileNotFoundException">No file at the path.</exception>
    /// <exception cref="KeyPassphraseRequiredException">The key is encrypted and the passphrase is
    /// missing or wrong.</exception>
    public static IPrivateKeySource Load(string path, string? passphrase)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Private key file not found.", path);
        var secret = string.IsNullOrEmpty(passphrase) ? null : passphrase;
        try
        {
            return new PrivateKeyFile(path, secret);
        }
        catch (SshPassPhraseNullOrEmptyException)
        {
            throw new KeyPassphraseRequiredException(path);
        }
        catch (Exception) when (IsEncrypted(path))
        {
            throw new KeyPassphraseRequiredException(path);
        }
    }

    private static bool IsEncrypted(string path)
    {
        try
        {
            if (File.ReadAllText(path).Contains("ENCRYPTED", StringComparison.Ordinal)) return true;
            using var probe = new PrivateKeyFile(path, (string?)null);
            return false;
        }
        catch (SshPassPhraseNullOrEmptyException) { return true; }
        catch (Exception) { return false; }
    }
}
