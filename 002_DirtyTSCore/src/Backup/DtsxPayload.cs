/*
 * Defines the object that is serialized to JSON and encrypted inside a .dtsx file, together with
 * the checks that decide whether decrypted JSON may be used. Serialize writes it with the shared
 * AtomicJsonFile settings, without indentation. Deserialize reads it back with the same settings.
 * It turns parser errors and any missing required part into FormatException, and it walks the
 * folder tree with TreeIsValid so that every node carries its sub-objects.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DirtyTS.Core.Model;
using DirtyTS.Core.Ssh;
using DirtyTS.Core.Storage;

namespace DirtyTS.Core.Backup
{
    /// <summary>One private key file, with its bytes.</summary>
    public sealed record DtsxKeyFile(string OriginalPath, string FileName, string ContentBase64);

    /// <summary>The export dialog's two checkboxes.</summary>
    public sealed record DtsxExportOptions(bool IncludePasswords, bool IncludeKeys);

    /// <summary>
    /// What goes inside the encrypted part.
    /// </summary>
    public sealed class DtsxPayload
    {
        /// <summary>
        /// The deserializer sets this; Deserialize rejects a payload whose Root is still null.
        /// </summary>
        public Folder Root { get; set; } = null!;
        public List<Credential> Credentials { get; set; } = new();
        /// <summary>
        /// A new payload starts with an ordinal, case-sensitive dictionary;
        /// DtsxPayloadBuilder.Complete replaces it with an ordinal copy of the caller's entries.
        /// </summary>
        public Dictionary<string, KnownHostEntry> KnownHosts { get; set; } =
            new(StringComparer.Ordinal);

        /// <summary>Key is a vault key; value is the stored secret.</summary>
        public Dictionary<string, string>? Secrets { get; set; }

        /// <summary>
        /// Stays null unless key files were selected; DtsxPayloadBuilder.Complete fills it only
        /// when IncludesKeys is set.
        /// </summary>
        public List<DtsxKeyFile>? KeyFiles { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public string MachineName { get; set; } = "";
        public bool IncludesPasswords { get; set; }
        public bool IncludesKeys { get; set; }

        /// <summary>
        /// Copies the shared AtomicJsonFile settings and turns indentation off, so Serialize and
        /// Deserialize use one configuration.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(AtomicJsonFile.Options)
        {
            WriteIndented = false
        };

        public byte[] Serialize() =>
            JsonSerializer.SerializeToUtf8Bytes(this, JsonOptions);

        /// <summary>
        /// Reads it back, and throws <see cref="FormatException"/> unless the shape is one
        /// the rest of the app can actually use.
        /// </summary>
        public static DtsxPayload Deserialize(byte[] utf8Json)
        {
            DtsxPayload? p;
            // Only these four exception types are rewrapped as FormatException; any other
            // serializer exception propagates unchanged.
            try { p = JsonSerializer.Deserialize<DtsxPayload>(utf8Json, JsonOptions); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
            {
                throw new FormatException(BadPayload, ex);
            }

            // Secrets and KeyFiles may be absent, but when present they may hold no null entries,
            // and every key file must carry base64 that decodes.
            if (p is null
                || p.Root is null
                || p.Credentials is null
                || p.KnownHosts is null
                || p.MachineName is null
                || !TreeIsValid(p.Root)
                || p.Credentials.Any(c => c is null || c.Name is null || c.Username is null)
                || p.KnownHosts.Values.Any(e => e is null || e.KeyType is null || e.Fingerprint is null)
                || (p.Secrets is not null && p.Secrets.Values.Any(v => v is null))
                || (p.KeyFiles is not null && p.KeyFiles.Any(k =>
                        k is null || k.OriginalPath is null || k.FileName is null || !IsBase64(k.ContentBase64))))
            {
                throw new FormatException(BadPayload);
            }

            return p;
        }

        /// <summary>Every node present, its name and type populated, and each subtype
        /// carrying its sub-object. A valid tree is the precondition of keeping the import.</summary>
        private static bool TreeIsValid(TreeNode n)
        {
            // A node of either kind may own a credential, and it needs a Name and a Username just
            // like the shared list.
            if (n.OwnCredential is { } own && (own.Name is null || own.Username is null)) return false;
            // Any node that is neither a Folder nor a Connection fails; a folder is valid only if
            // every descendant is valid, checked through recursion.
            return n switch
            {
                Folder f => f.Name is not null && f.Children is not null && f.Children.All(c => c is not null && TreeIsValid(c)),
                Connection c =>
                    c.Name is not null && c.Host is not null && c.Rdp is not null && c.Ssh is not null && c.Serial is not null
                    && c.Serial.PortName is not null
                    && c.Local is not null && c.Local.CommandLine is not null && c.Local.StartingDirectory is not null,
                _ => false,
            };
        }

        private static bool IsBase64(string? s)
        {
            if (s is null) return false;
            // This is an upper bound on the decoded length, e.g. 4 characters give (12 + 3) / 4 =
            // 3 bytes, so a false result means malformed text, not a short buffer.
            var buffer = new byte[(s.Length * 3 + 3) / 4];
            return Convert.TryFromBase64String(s, buffer, out _);
        }

        /// <summary>
        /// The one message used by every FormatException thrown here.
        /// </summary>
        private const string BadPayload =
            "The file's contents are not a valid DirtyTS export.";
    }
}
