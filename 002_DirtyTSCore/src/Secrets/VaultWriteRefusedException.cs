/*
 * Thrown by the vault when its file could neither be read nor copied aside, so writing would
 * destroy the only copy of the saved passwords.
 */
namespace DirtyTS.Core.Secrets;

/// <summary>
/// The vault refuses to write: its file couldn't be read and no copy of it could be made. An
/// <see cref="IOException"/>, so callers that handle file errors handle it too.
/// </summary>
public sealed class VaultWriteRefusedException : IOException
{
    /// <summary>Creates the exception for the vault file at <paramref name="path"/>.</summary>
    public VaultWriteRefusedException(string path)
        : base("The credentials file " + Path.GetFileName(path) + " could not be read or backed up, so it is not overwritten.")
    {
    }
}
