/*
 * The password store, vault.dat: a JSON map of vault keys to secrets, encrypted as a whole for the
 * current Windows user with DPAPI (ProtectedData, CurrentUser scope). The file is read once, when
 * the vault is made, and rewritten whole after every change through a side file, so a failed write
 * leaves the old file. A file that can't be read or decrypted (copied from another Windows user,
 * damaged) is copied aside next to itself and the vault starts empty; when even that copy can't be
 * made, the file may be the only copy of the passwords, so every write is refused with
 * VaultWriteRefusedException.
 */
using System.Security.Cryptography;
using DirtyTS.Core.Backup;
using System.Text.Json;

namespace DirtyTS.Core.Secrets;

/// <summary>The saved passwords and passphrases of one data folder, kept in vault.dat.</summary>
public sealed class DpapiCredentialVault : ICredentialVault
{
    /// <summary>Ties the encrypted file to this use, so no other DPAPI secret of the user reads as a vault.</summary>
    private static readonly byte[] Entropy = "DirtyTS vault v1"u8.ToArray();

    private readonly string _path;
    private readonly bool _writesRefused;
    private Dictionary<string, string> _secrets = new(StringComparer.Ordinal);

    /// <summary>
    /// Opens the vault at <paramref name="path"/> and reads it at once; <see cref="Status"/> says
    /// what was found. <paramref name="time"/> stamps the name of a copy of an unreadable file.
    /// </summary>
    public DpapiCredentialVault(string path, TimeProvider? time = null)
    {
        _path = path;
        byte[] file;
        try
        {
            if (!File.Exists(path))
            {
                Status = VaultStatus.NewFile;
                return;
            }
            file = File.ReadAllBytes(path);
            var json = ProtectedData.Unprotect(file, Entropy, DataProtectionScope.CurrentUser);
            _secrets = new Dictionary<string, string>(
                JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? throw new JsonException("empty vault"),
                StringComparer.Ordinal);
            Status = VaultStatus.Loaded;
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            Status = VaultStatus.Unreadable;
        }

        // Unreadable: the file is kept as it was, under a name of its own beside it, before
        // anything may replace it.
        var stem = path + ".unreadable-" + (time ?? TimeProvider.System).GetLocalNow().ToString("yyyyMMdd-HHmmss");
        try
        {
            // An earlier copy of the same second is never overwritten: "-2", "-3", ... follow.
            var copy = stem;
            for (var n = 2; File.Exists(copy); n++) copy = stem + "-" + n;
            File.Copy(path, copy, overwrite: false);
            BackupPath = copy;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _writesRefused = true;
        }
    }

    /// <summary>What opening the file found.</summary>
    public VaultStatus Status { get; }

    /// <summary>Where the unreadable file was copied; null when it was read, missing, or couldn't be copied.</summary>
    public string? BackupPath { get; }

    /// <inheritdoc/>
    public string? Get(string key) => _secrets.GetValueOrDefault(key);

    /// <inheritdoc/>
    public void Set(string key, string secret) =>
        ApplyBatch([new KeyValuePair<string, string>(key, secret)], []);

    /// <inheritdoc/>
    public void Remove(string key) => ApplyBatch([], [key]);

    /// <summary>
    /// Applies all <paramref name="sets"/>, then all <paramref name="removes"/>, in one write of the
    /// file. Nothing changes in memory unless the write succeeds. A batch that changes nothing
    /// writes nothing.
    /// </summary>
    public void ApplyBatch(IReadOnlyList<KeyValuePair<string, string>> sets, IReadOnlyList<string> removes)
    {
        var next = new Dictionary<string, string>(_secrets, StringComparer.Ordinal);
        var changed = false;
        foreach (var (key, secret) in sets)
        {
            if (next.TryGetValue(key, out var old) && old == secret) continue;
            next[key] = secret;
            changed = true;
        }
        foreach (var key in removes)
        {
            changed |= next.Remove(key);
        }
        if (!changed) return;
        if (_writesRefused) throw new VaultWriteRefusedException(_path);
        Write(next);
        _secrets = next;
    }

    private void Write(Dictionary<string, string> secrets)
    {
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(secrets), Entropy, DataProtectionScope.CurrentUser);
        DtsxFile.Write(_path, bytes);
    }
}
