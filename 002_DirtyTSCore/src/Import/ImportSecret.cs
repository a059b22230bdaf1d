/*
 * Reads the passwords the Royal TS export script writes: each one encrypted for the current
 * Windows user with DPAPI, as PowerShell's ConvertFrom-SecureString writes it (the protected bytes
 * of the UTF-16 text, as hex). Decrypted through ProtectedData, as the vault is.
 */
using System.Security.Cryptography;
using System.Text;

namespace DirtyTS.Core.Import;

/// <summary>Decrypts a secret that an export encrypted for this Windows account.</summary>
public static class ImportSecret
{
    /// <summary>
    /// The plain text of <paramref name="protectedHex"/>, or null when there is none or it can't be
    /// read: not hex, damaged, or encrypted for another user or machine.
    /// </summary>
    public static string? TryUnprotect(string? protectedHex)
    {
        if (string.IsNullOrWhiteSpace(protectedHex)) return null;
        try
        {
            byte[] plain = ProtectedData.Unprotect(Convert.FromHexString(protectedHex.Trim()), null, DataProtectionScope.CurrentUser);
            try { return Encoding.Unicode.GetString(plain); }
            finally { Array.Clear(plain); }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
