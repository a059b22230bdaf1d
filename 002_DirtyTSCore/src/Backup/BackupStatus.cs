/*
 * What the automatic backup is doing, as one value the scheduler publishes, and the banner text
 * for it. Only a state that asks something of the user (off, paused, failed) has text; a backup
 * that is on and working says nothing.
 */
namespace DirtyTS.Core.Backup;

/// <summary>The automatic backup's state, with what a pause or a failure is about.</summary>
/// <param name="State">What the backup is doing.</param>
/// <param name="Detail">For a pause, what it names (the damaged files, the data folder); for a
/// failure, the error's message; otherwise null.</param>
public sealed record BackupStatus(BackupState State, string? Detail = null);

/// <summary>The words shown for a backup status.</summary>
public static class BackupStatusText
{
    /// <summary>The banner line for <paramref name="status"/>, or null when there is nothing to
    /// tell (on, and written or about to be).</summary>
    public static string? For(BackupStatus status) => status.State switch
    {
        BackupState.Off_NoPassword =>
            "Automatic backup is off: set a backup password in Settings.",
        BackupState.Paused_VaultUnreadable =>
            "Automatic backup is paused: the credentials file (vault.dat) could not be read.",
        BackupState.Paused_DataDamaged =>
            $"Automatic backup is paused: {status.Detail ?? "a data file"} could not be read, and a backup now could replace a good one. Resume it in Settings once the data is right.",
        BackupState.Paused_ReadOnly =>
            "Automatic backup is paused: DirtyTS is read-only this session.",
        BackupState.Paused_PasswordsMissing =>
            "Automatic backup is paused: the saved passwords (vault.dat) are missing, and a backup now would replace one that has them. Resume it in Settings once the passwords are back.",
        BackupState.Paused_ConnectionsMissing =>
            $"Automatic backup is paused: connections.json is missing from {status.Detail ?? "the data folder"}, and a backup now would replace one that has them. Resume it in Settings once the connections are back.",
        BackupState.Failed =>
            "Automatic backup failed" + (status.Detail is { Length: > 0 } why ? ": " + why : "."),
        _ => null,
    };
}
