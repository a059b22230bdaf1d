/*
 * Assembles a DtsxPayload from the connection document, the vault and the trusted host keys,
 * reading the document's tree only through a copy. Capture must run first: it deep-copies the
 * tree, rewrites SSH key paths on the copy and copies the credentials without secrets. With
 * passwords selected, it also gathers vault entries. Complete then takes its own copy of the host
 * keys and, with keys selected, reads each distinct key file through the caller's reader,
 * returning the paths it couldn't read. Build runs both steps in order, and AllNodes is the tree
 * walk that DtsxFile.ExportSummary also uses.
 */
using System.Text.Json;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Ssh;
using DirtyTS.Core.Storage;

namespace DirtyTS.Core.Backup
{
    /// <summary>
    /// Builds the inside of a portable copy, in two steps:
    /// <list type="number">
    /// <item><see cref="Capture"/> copies the tree and the credentials and, with passwords
    /// selected, reads their secrets from the vault.</item>
    /// <item><see cref="Complete"/> adds the known hosts and reads the key files.</item>
    /// </list>
    /// </summary>
    public static class DtsxPayloadBuilder
    {
        /// <summary>
        /// Both steps in one call.
        /// </summary>
        public static (DtsxPayload Payload, IReadOnlyList<string> MissingKeyFiles) Build(
            ConnectionDocument doc,
            ICredentialVault vault,
            IReadOnlyDictionary<string, KnownHostEntry> knownHosts,
            DtsxExportOptions options,
            Func<string, byte[]?> readKeyFile,
            Func<string, string> resolveKeyPath)
        {
            // Order matters: Complete reads IncludesKeys and the rewritten key paths from the
            // payload that Capture built.
            var payload = Capture(doc, vault, options, resolveKeyPath);
            var missing = Complete(payload, knownHosts, readKeyFile);
            return (payload, missing);
        }

        /// <summary>
        /// Deep-copies the tree and the credentials; with passwords selected, also reads
        /// their secrets from the vault. Known hosts and key files are left to
        /// <see cref="Complete"/>.
        /// </summary>
        public static DtsxPayload Capture(
            ConnectionDocument doc,
            ICredentialVault vault,
            DtsxExportOptions options,
            Func<string, string> resolveKeyPath)
        {
            // The JSON round trip gives a tree that shares no objects with doc.Root, so rewriting
            // key paths below leaves the live tree untouched.
            var copy = JsonSerializer.Deserialize<Folder>(
                JsonSerializer.SerializeToUtf8Bytes(doc.Root, AtomicJsonFile.Options),
                AtomicJsonFile.Options)!;

            var allNodes = AllNodes(copy).ToList();
            // Collected from the copy, so the resolved paths written next are the ones Complete
            // later reads.
            var sshWithKey = SshWithKey(copy);

            // Key paths are stored as the resolver gives them.
            foreach (var c in sshWithKey)
                c.Ssh.PrivateKeyPath = resolveKeyPath(c.Ssh.PrivateKeyPath);

            // Credentials are rebuilt from Id, Name and Username only; KnownHosts starts empty for
            // Complete to fill.
            var payload = new DtsxPayload
            {
                Root = copy,
                Credentials = doc.Credentials
                    .Select(c => new Credential { Id = c.Id, Name = c.Name, Username = c.Username })
                    .ToList(),
                KnownHosts = new Dictionary<string, KnownHostEntry>(StringComparer.Ordinal),
                CreatedAt = DateTimeOffset.Now,
                MachineName = Environment.MachineName,
                IncludesPasswords = options.IncludePasswords,
                IncludesKeys = options.IncludeKeys
            };

            // Without passwords selected, the vault isn't read at all and Secrets stays null,
            // which Deserialize accepts.
            if (options.IncludePasswords)
            {
                var secrets = new Dictionary<string, string>(StringComparer.Ordinal);
                // Skips a key already gathered and any vault value that is null or empty, so a
                // credential with no stored password simply has no entry.
                void Add(string key)
                {
                    if (secrets.ContainsKey(key)) return;
                    var blob = vault.Get(key);
                    if (!string.IsNullOrEmpty(blob)) secrets[key] = blob;
                }

                // Three sources feed the map: the shared credentials, each node's own credential
                // and the key passphrase of every SSH connection that has a key path.
                foreach (var c in payload.Credentials) Add(VaultKeys.Password(c.Id));
                foreach (var n in allNodes)
                {
                    if (n.OwnCredential is { } own) Add(VaultKeys.Password(own.Id));
                }
                foreach (var c in sshWithKey) Add(VaultKeys.KeyPassphrase(c.Id));

                payload.Secrets = secrets;
            }
            return payload;
        }

        public static IReadOnlyList<string> Complete(
            DtsxPayload payload,
            IReadOnlyDictionary<string, KnownHostEntry> knownHosts,
            Func<string, byte[]?> readKeyFile)
        {
            // A copy, so later changes to the caller's dictionary don't reach the payload.
            payload.KnownHosts = knownHosts.ToDictionary(k => k.Key, k => k.Value, StringComparer.Ordinal);

            // Collects each path for which the reader returned null; the list is empty when keys
            // weren't selected.
            var missing = new List<string>();
            if (payload.IncludesKeys)
            {
                payload.KeyFiles = new List<DtsxKeyFile>();
                // A key file shared by several connections is read once, and paths that differ
                // only in case count as one file, e.g. C:\Keys\id and c:\keys\ID.
                foreach (var path in SshWithKey(payload.Root).Select(c => c.Ssh.PrivateKeyPath).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Bytes, not a copy onto the drive; null means it isn't there to read.
                    byte[]? bytes = readKeyFile(path);
                    // A missing key file is reported, not fatal; the export goes on without it.
                    if (bytes is null)
                    {
                        missing.Add(path);
                        continue;
                    }
                    // The bytes are stored as base64 so they fit in the JSON payload.
                    payload.KeyFiles.Add(new DtsxKeyFile(
                        OriginalPath: path,
                        FileName: FileNameOf(path),
                        ContentBase64: Convert.ToBase64String(bytes)));
                }
            }
            return missing;
        }

        /// <summary>
        /// Only SSH connections with a non-blank key path count; other types are skipped even if
        /// their Ssh section holds a path.
        /// </summary>
        private static List<Connection> SshWithKey(Folder root) =>
            AllNodes(root).OfType<Connection>()
                .Where(c => c.Type == ConnectionType.Ssh && !string.IsNullOrWhiteSpace(c.Ssh.PrivateKeyPath))
                .ToList();

        /// <summary>
        /// Keeps the text after the last slash or backslash, e.g. C:\keys\id_ed25519 gives
        /// id_ed25519; with neither present, -1 + 1 keeps the whole path.
        /// </summary>
        private static string FileNameOf(string path) =>
            path[(path.LastIndexOfAny(['\\', '/']) + 1)..];

        /// <summary>
        /// Yields the node itself, then every descendant depth-first, each parent before its
        /// children.
        /// </summary>
        internal static IEnumerable<TreeNode> AllNodes(TreeNode n)
        {
            yield return n;
            if (n is Folder f)
            {
                foreach (var c in f.Children)
                    foreach (var d in AllNodes(c))
                        yield return d;
            }
        }
    }
}
