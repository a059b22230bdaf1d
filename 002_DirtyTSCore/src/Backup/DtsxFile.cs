/*
 * Turns the bytes of a .dtsx file into a payload, writes encrypted bytes back to disk, and
 * supplies the user-facing text for each outcome. TryRead hands the bytes and password to
 * DtsxEnvelope.TryDecrypt and maps its error onto a DtsxReadOutcome. It then deserializes the
 * decrypted JSON with DtsxPayload.Deserialize and wipes the plaintext buffer whatever happens.
 * Message turns an outcome into text, reusing the three shared constants. Write stores envelope
 * bytes through a side file and a move, and ExportSummary counts the payload's folders and
 * connections for the text shown after an export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DirtyTS.Core.Backup
{
    /// <summary>Reading and writing .dtsx files, and the three shared failure messages,
    /// so a bad file reads the same everywhere.</summary>
    public static class DtsxFile
    {
        public const string NotDtsxMessage =
            "This file isn't a DirtyTS file (.dtsx), or it is damaged. Nothing was imported.";

        public const string UnsupportedVersionMessage =
            "This DirtyTS file was made by a newer version of DirtyTS. Update DirtyTS, then try again. Nothing was imported.";

        public const string InvalidContentMessage =
            "The file was decrypted, but its contents aren't valid. Nothing was imported.";

        /// <summary>The suggested file name for an export.</summary>
        public static string DefaultExportFileName(DateOnly today) =>
            $"DirtyTS-connections-{today:yyyy-MM-dd}.dtsx";

        // --- Reading ---------------------------------------------------------

        /// <summary>Decrypts and deserializes. On anything but <see cref="DtsxReadOutcome.Ok"/>
        /// nothing has changed on disk or in memory.</summary>
        public static DtsxReadOutcome TryRead(byte[] file, string password, out DtsxPayload? payload)
        {
            // Set first, so every early return leaves payload null; the caller gets a payload only
            // with Ok.
            payload = null;

            if (!DtsxEnvelope.TryDecrypt(file, password, out byte[] json, out DtsxError error))
            {
                // Only NotDtsx and UnsupportedVersion keep their own outcome; any other error
                // value falls to WrongPasswordOrDamaged.
                return error switch
                {
                    DtsxError.NotDtsx => DtsxReadOutcome.NotDtsx,
                    DtsxError.UnsupportedVersion => DtsxReadOutcome.UnsupportedVersion,
                    _ => DtsxReadOutcome.WrongPasswordOrDamaged
                };
            }

            try
            {
                payload = DtsxPayload.Deserialize(json);
                return DtsxReadOutcome.Ok;
            }
            catch (FormatException)
            {
                // Deserialize reports every shape problem as FormatException, so a decrypted but
                // unusable payload ends here; other exception types still propagate to the caller.
                return DtsxReadOutcome.InvalidContent;
            }
            finally
            {
                // Runs on success and failure alike, zeroing the decrypted JSON so the plaintext
                // bytes don't outlive this call.
                Array.Clear(json);
            }
        }

        /// <summary>
        /// Ok gives null, meaning there is nothing to show; a value outside the enum also gives
        /// null.
        /// </summary>
        public static string? Message(DtsxReadOutcome outcome) => outcome switch
        {
            DtsxReadOutcome.Ok => null,
            DtsxReadOutcome.WrongPasswordOrDamaged => "Wrong password, or the file is damaged.",
            DtsxReadOutcome.NotDtsx => NotDtsxMessage,
            DtsxReadOutcome.UnsupportedVersion => UnsupportedVersionMessage,
            DtsxReadOutcome.InvalidContent => InvalidContentMessage,
            _ => null
        };

        // --- Writing ---------------------------------------------------------

        /// <summary>Writes to a side file, then moves it over the target. A failed write
        /// (disk full, no access) leaves any existing file as it was.</summary>
        public static void Write(string target, byte[] envelopeBytes)
        {
            // The side file sits in the same folder as the target, e.g. backup.dtsx is staged as
            // backup.dtsx.tmp, and FileMode.Create replaces any leftover side file.
            string temp = target + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(envelopeBytes);
                    // Flushes through to the disk before the move, so the file that takes the
                    // target's name already holds every byte.
                    stream.Flush(flushToDisk: true);
                }

                // An existing target is replaced only here, after the whole write has succeeded.
                File.Move(temp, target, overwrite: true);
            }
            catch
            {
                // Cleanup errors are swallowed so that the original exception, rethrown next, is
                // the one the caller sees.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                throw;
            }
        }

        /// <summary>The plain-English summary shown after an export.</summary>
        public static string ExportSummary(DtsxPayload p, IReadOnlyList<string> missingKeyFiles)
        {
            int folders = 0, connections = 0;
            // AllNodes yields the root first, so Skip(1) leaves out the payload's root folder;
            // every other Folder counts as a folder and any other node as a connection.
            foreach (var n in DtsxPayloadBuilder.AllNodes(p.Root).Skip(1)) // skip the virtual root
            {
                if (n is Model.Folder) folders++;
                else connections++;
            }

            var sb = new StringBuilder();
            // Each noun takes its plural from its own count: 1 connection and 3 folders gives
            // "Exported 1 connection and 3 folders."
            sb.AppendLine($"Exported {connections} connection{(connections == 1 ? "" : "s")} and {folders} folder{(folders == 1 ? "" : "s")}.");
            sb.AppendLine($"Passwords included: {(p.IncludesPasswords ? "yes" : "no")}");
            if (p.IncludesKeys)
            {
                // Counts only the key files that were actually read; a null list counts as 0.
                sb.AppendLine($"Key files included: {p.KeyFiles?.Count ?? 0}");
                sb.AppendLine($"Key files missing: {missingKeyFiles.Count}");
                foreach (var m in missingKeyFiles)
                    sb.AppendLine("  " + m);
            }
            else
            {
                sb.AppendLine("Key files included: 0 (not selected)");
            }
            // TrimEnd drops the line break that AppendLine left after the last line.
            return sb.ToString().TrimEnd();
        }
    }
}
