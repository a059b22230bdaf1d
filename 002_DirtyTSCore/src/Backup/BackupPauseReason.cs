/*
 * Names the three reasons a backup can be paused.
 */
namespace DirtyTS.Core.Backup
{
    public enum BackupPauseReason
    {
        DataDamaged,
        PasswordsMissing,
        ConnectionsMissing
    }
}
