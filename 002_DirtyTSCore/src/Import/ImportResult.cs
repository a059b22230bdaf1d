using DirtyTS.Core.Model;

namespace DirtyTS.Core.Import;

/// <summary>
/// The result of a Royal TS import: the imported model tree, the credentials
/// from the same file, the secrets belonging to them, mapped from
/// <c>VaultKeys.Password(CredentialId)</c> to the decrypted value for the caller
/// to write to the vault, and a report of what was and wasn't brought across.
/// </summary>
public sealed record ImportResult(
    Folder Root,
    IReadOnlyList<Credential> Credentials,
    IReadOnlyList<(string Key, string Value)> Secrets,
    ImportReport Report);
