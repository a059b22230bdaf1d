/*
 * Lists backup states: off without a password, ok, changes pending, failed, or paused for one of
 * five named reasons.
 */
namespace DirtyTS.Core.Backup
{
    public enum BackupState
    {
        Off_NoPassword,
        Paused_VaultUnreadable,
        Paused_DataDamaged,
        Paused_ReadOnly,
        Ok,
        Failed,
        Paused_PasswordsMissing,
        Paused_ConnectionsMissing,
        /// <summary>Backups are on and a requested one is waiting to be written.</summary>
        PendingChanges
    }
}
