using DirtyTS.Core.Model;
using DirtyTS.Core.Ssh;

namespace DirtyTS.Core.Import;

/// <summary>
/// A successful parse of a settings export: the folder tree, the credentials, the secrets, the key files to persist, the known hosts and a report.
/// </summary>
/// <param name="Root">The imported folder tree.</param>
/// <param name="LandAtRoot">True when the imported tabs land directly at the root.</param>
/// <param name="Credentials">The credentials of the export.</param>
/// <param name="Secrets">The secrets to store, as (name, plaintext) pairs.</param>
/// <param name="KeyFilesToWrite">Each key file's name and raw bytes.</param>
/// <param name="KnownHosts">The known hosts table keyed by host.</param>
/// <param name="Report">The import report.</param>
public sealed record DtsxImportResult(Folder Root, bool LandAtRoot, IReadOnlyList<Credential> Credentials, IReadOnlyList<(string Name, string Plaintext)> Secrets, IReadOnlyList<(string Name, byte[] Bytes)> KeyFilesToWrite, IReadOnlyDictionary<string, KnownHostEntry> KnownHosts, ImportReport Report)
{
    /// <summary>Converts the result to the shared <see cref="ImportResult"/> shape.</summary>
    public ImportResult ToImportResult() => new(Root, Credentials, Secrets, Report);
}
