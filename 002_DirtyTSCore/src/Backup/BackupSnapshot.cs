/*
 * Pairs a backup payload's bytes with its password.
 */
namespace DirtyTS.Core.Backup;

public sealed record BackupSnapshot(byte[] PayloadBytes, string Password);
