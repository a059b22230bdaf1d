/*
 * Turns a decrypted .dtsx payload into what an import adds, without changing anything itself.
 * It works on a copy of the payload's tree, so the same payload can be built again. Every node and
 * credential gets a new id, so a file imported into the tree it came from never collides with
 * itself; the secrets follow their credentials and connections to the new ids. Into an empty tree
 * the file's contents land at the top; otherwise they go into one new folder named after the file
 * and the day. Saved credentials whose names are taken get a number. Key files the file carries
 * are named for the keys folder: one already there with the same bytes is reused, a different one
 * with the same name makes the new file take a numbered name; connections then point at them,
 * stored relative to the data folder. A key path the file carries no file for is kept, and counted
 * as found or missing on this PC.
 */
using System.Text.Json;
using DirtyTS.Core.Backup;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Ssh;
using DirtyTS.Core.Storage;

namespace DirtyTS.Core.Import;

/// <summary>Builds a .dtsx import from its payload.</summary>
public static class DtsxImporter
{
    /// <summary>The keys folder's name inside the data folder, where imported key files go.</summary>
    private const string KeysFolderName = "keys";

    /// <summary>
    /// Builds the import of <paramref name="payload"/>.
    /// </summary>
    /// <param name="payload">The decrypted file; left unchanged.</param>
    /// <param name="treeEmpty">True when the tree has nothing in it: the contents land at the top.</param>
    /// <param name="sourceName">The file's name, for the folder the import goes into.</param>
    /// <param name="today">The day, for that folder's name.</param>
    /// <param name="existingCredNames">The saved credentials' names already in use.</param>
    /// <param name="readExistingKeyFile">The bytes of the key file of that name in the keys folder, or null.</param>
    /// <param name="fileExists">Whether a file is there, for key paths the file carries no file for.</param>
    public static DtsxImportResult Build(DtsxPayload payload, bool treeEmpty, string sourceName, DateOnly today,
        IReadOnlyList<string> existingCredNames, Func<string, byte[]?> readExistingKeyFile, Func<string, bool> fileExists)
    {
        var report = new ImportReport
        {
            PasswordsIncluded = payload.IncludesPasswords,
        };

        // A copy shares nothing with the payload, so renaming and new ids touch only the import.
        var root = JsonSerializer.Deserialize<Folder>(
            JsonSerializer.SerializeToUtf8Bytes(payload.Root, AtomicJsonFile.Options), AtomicJsonFile.Options)
            ?? throw new FormatException("The file holds no folder tree.");
        if (!treeEmpty) root.Name = $"{sourceName} (imported {today:yyyy-MM-dd})";

        // Old vault key to new vault key, for every secret the new ids move.
        var keyMap = new Dictionary<string, string>(StringComparer.Ordinal);

        var credIds = new Dictionary<Guid, Guid>();
        var usedNames = new HashSet<string>(existingCredNames, StringComparer.OrdinalIgnoreCase);
        var credentials = new List<Credential>();
        foreach (var c in payload.Credentials)
        {
            var made = new Credential { Name = ImportNames.UniqueCredentialName(c.Name, usedNames), Username = c.Username };
            credIds.TryAdd(c.Id, made.Id);
            keyMap[VaultKeys.Password(c.Id)] = VaultKeys.Password(made.Id);
            credentials.Add(made);
        }
        report.Credentials = credentials.Count;

        var nodes = DtsxPayloadBuilder.AllNodes(root).ToList();
        foreach (var n in nodes)
        {
            Guid old = n.Id;
            n.Id = Guid.NewGuid();
            if (n is Connection c) keyMap[VaultKeys.KeyPassphrase(old)] = VaultKeys.KeyPassphrase(c.Id);
            if (n.OwnCredential is { } own)
            {
                Guid oldCred = own.Id;
                own.Id = Guid.NewGuid();
                keyMap[VaultKeys.Password(oldCred)] = VaultKeys.Password(own.Id);
            }
            // A reference to a credential the file doesn't hold is dropped rather than left dangling.
            if (n.SavedCredentialId is Guid sid)
            {
                n.SavedCredentialId = credIds.TryGetValue(sid, out Guid made) ? made : null;
                if (n.SavedCredentialId is null)
                    report.Dropped.Add(n.Name + ": saved credential not in the file; no credential set");
            }
        }

        var secrets = new List<(string Name, string Plaintext)>();
        if (payload.Secrets is { } stored)
        {
            foreach (var (key, value) in stored)
                if (keyMap.TryGetValue(key, out var moved)) secrets.Add((moved, value));
        }
        if (payload.IncludesPasswords)
        {
            var withSecret = secrets.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
            report.CredentialsWithoutPassword =
                credentials.Count(c => !withSecret.Contains(VaultKeys.Password(c.Id)))
                + nodes.Count(n => n.OwnCredential is { Username.Length: > 0 } own && !withSecret.Contains(VaultKeys.Password(own.Id)));
        }

        // Key files: original path (as exported) to the stored path the connections get.
        var toWrite = new List<(string Name, byte[] Bytes)>();
        var storedPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var takenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kf in payload.KeyFiles ?? [])
        {
            if (storedPath.ContainsKey(kf.OriginalPath)) continue;
            byte[] bytes = Convert.FromBase64String(kf.ContentBase64);
            string name = KeyFileName(kf.FileName, bytes, takenNames, readExistingKeyFile, out bool reuse);
            if (!reuse) toWrite.Add((name, bytes));
            storedPath[kf.OriginalPath] = Path.Combine(KeysFolderName, name);
        }
        if (payload.IncludesKeys) report.KeyFilesWritten = toWrite.Count;

        foreach (var n in nodes.Skip(1))
        {
            switch (n)
            {
                case Folder: report.Folders++; break;
                case Connection c:
                    switch (c.Type)
                    {
                        case ConnectionType.Rdp: report.Rdp++; break;
                        case ConnectionType.Ssh: report.Ssh++; break;
                        case ConnectionType.Serial: report.Serial++; break;
                        case ConnectionType.Local: report.Local++; break;
                    }
                    if (c.Type == ConnectionType.Ssh && !string.IsNullOrWhiteSpace(c.Ssh.PrivateKeyPath))
                    {
                        if (storedPath.TryGetValue(c.Ssh.PrivateKeyPath, out var keyPath)) c.Ssh.PrivateKeyPath = keyPath;
                        else if (fileExists(c.Ssh.PrivateKeyPath)) report.KeyPathsImported++;
                        else report.KeyPathsMissing++;
                    }
                    break;
            }
        }

        return new DtsxImportResult(root, treeEmpty, credentials, secrets, toWrite,
            new Dictionary<string, KnownHostEntry>(payload.KnownHosts, StringComparer.Ordinal), report);
    }

    /// <summary>
    /// True when importing <paramref name="payload"/> brings back everything an automatic backup
    /// holds (passwords and key files), so a backup paused for missing or damaged data may resume.
    /// </summary>
    public static bool ResumesBackup(DtsxPayload payload) => payload.IncludesPasswords && payload.IncludesKeys;

    // The name a key file takes in the keys folder: its own when free, or when the file there has
    // the same bytes (reuse); else the first free "name-2", "name-3", ...
    private static string KeyFileName(string fileName, byte[] bytes, HashSet<string> taken,
        Func<string, byte[]?> readExisting, out bool reuse)
    {
        // Only the name is used: a name from the file can't point outside the keys folder.
        string name = Path.GetFileName(fileName.Replace('\\', '/'));
        if (name is "" or "." or "..") name = "key";
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        for (int n = 2; ; n++)
        {
            if (taken.Add(name))
            {
                byte[]? there = readExisting(name);
                if (there is null) { reuse = false; return name; }
                if (there.AsSpan().SequenceEqual(bytes)) { reuse = true; return name; }
            }
            name = $"{stem}-{n}{ext}";
        }
    }
}
