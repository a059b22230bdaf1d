/*
 * Writes this machine's backup file into the data folder: the snapshot's payload encrypted with
 * its password (DtsxEnvelope.Encrypt), stored through DtsxFile.Write's side file and move. Each
 * machine has its own file, so machines sharing a data folder never overwrite each other. The
 * SHA-256 of what was written is handed back; the caller keeps it, and passes it in on the next
 * write. A file on disk whose fingerprint is not that one was not written by this machine's last
 * write (restored, synced in, or written by a run that never recorded it), so a copy of it is kept
 * beside it, named by the time, before it is replaced.
 */
using System.Security.Cryptography;

namespace DirtyTS.Core.Backup;

/// <summary>Writes the per-machine automatic backup file.</summary>
public static class BackupFileWriter
{
    /// <summary>The backup file's name for <paramref name="machine"/>, inside the data folder.</summary>
    public static string FileName(string machine) => $"DirtyTS-backup-{machine}.dtsx";

    /// <summary>
    /// Encrypts and writes <paramref name="snapshot"/> as <paramref name="machine"/>'s backup file
    /// in <paramref name="dataRoot"/>, and returns the SHA-256 fingerprint (lower-case hex) of the
    /// file written. An existing file whose fingerprint isn't <paramref name="prevFingerprint"/> is
    /// first copied aside under a name carrying <paramref name="now"/>. Throws the I/O error when
    /// the folder can't be written; the file already there is then left as it was.
    /// </summary>
    public static string WriteSnapshot(string dataRoot, string machine, BackupSnapshot snapshot, string? prevFingerprint, DateTime now)
    {
        var target = Path.Combine(dataRoot, FileName(machine));
        byte[] envelope = DtsxEnvelope.Encrypt(snapshot.PayloadBytes, snapshot.Password);

        if (File.Exists(target)
            && !string.Equals(Fingerprint(File.ReadAllBytes(target)), prevFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            var kept = Path.Combine(dataRoot, $"{Path.GetFileNameWithoutExtension(FileName(machine))}-{now:yyyyMMdd-HHmmss}.dtsx");
            File.Copy(target, kept, overwrite: false);
        }

        DtsxFile.Write(target, envelope);
        return Fingerprint(envelope);
    }

    private static string Fingerprint(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}
