/*
 * Puts a built import into the document and the vault, and takes it all out again when the save
 * fails. The vault goes first: a refused vault write leaves the document untouched. Then the
 * credentials and the tree go in (the import's folder, or its contents when it lands at the top),
 * the caller merges the host keys, and the caller's commit saves. When the commit returns false or
 * throws, the nodes and credentials are taken out, the caller's unmerge runs, and every vault
 * entry written gets back the value it had before (or is removed).
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;

namespace DirtyTS.Core.Import;

/// <summary>Applies an import to the document and vault, all or nothing.</summary>
public static class ImportApplier
{
    /// <summary>
    /// Applies <paramref name="r"/> and commits. True when the commit succeeded; false when it
    /// failed, with the document, the vault and the host keys as they were. Vault errors are
    /// thrown; a commit that throws is rolled back and rethrown.
    /// </summary>
    /// <param name="landAtRoot">The import's contents go directly under the document's root
    /// instead of as one folder.</param>
    /// <param name="mergeHosts">Merges the import's host keys, after the tree is in; or null.</param>
    /// <param name="unmergeHosts">Removes what <paramref name="mergeHosts"/> added; or null.</param>
    public static bool Apply(ConnectionDocument doc, ImportResult r, ICredentialVault vault, Func<bool> commit,
        bool landAtRoot, Action? mergeHosts, Action? unmergeHosts)
    {
        // What each key held before, so a rollback restores exactly that.
        var before = r.Secrets.Select(s => s.Key).Distinct(StringComparer.Ordinal)
            .Select(k => (Key: k, Value: vault.Get(k))).ToList();
        if (r.Secrets.Count > 0)
            vault.ApplyBatch(r.Secrets.Select(s => KeyValuePair.Create(s.Key, s.Value)).ToList(), []);

        List<TreeNode> added = landAtRoot ? [.. r.Root.Children] : [r.Root];
        doc.Credentials.AddRange(r.Credentials);
        doc.Root.Children.AddRange(added);

        bool ok;
        try
        {
            mergeHosts?.Invoke();
            ok = commit();
        }
        catch
        {
            RollBack();
            throw;
        }
        if (!ok) RollBack();
        return ok;

        void RollBack()
        {
            foreach (var node in added) doc.Root.Children.Remove(node);
            foreach (var cred in r.Credentials) doc.Credentials.Remove(cred);
            unmergeHosts?.Invoke();
            if (before.Count > 0)
            {
                vault.ApplyBatch(
                    before.Where(b => b.Value is not null).Select(b => KeyValuePair.Create(b.Key, b.Value!)).ToList(),
                    before.Where(b => b.Value is null).Select(b => b.Key).ToList());
            }
        }
    }

    /// <summary>
    /// Applies a .dtsx import: as the other overload, landing at the root when the import says so,
    /// and merging the file's host keys through <paramref name="mergeHosts"/>.
    /// </summary>
    public static bool Apply(ConnectionDocument doc, DtsxImportResult r, ICredentialVault vault, Func<bool> commit,
        Action mergeHosts, Action unmergeHosts)
        => Apply(doc, r.ToImportResult(), vault, commit, r.LandAtRoot, mergeHosts, unmergeHosts);
}
