/*
 * Reads and writes connections.json, the folder tree with its connections and the shared
 * credentials (never passwords), through AtomicJsonFile.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Storage;

/// <summary>The connections.json of one data folder.</summary>
public sealed class ConnectionStore
{
    private readonly string _path;

    /// <summary>A store for the connections file at <paramref name="path"/>.</summary>
    public ConnectionStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Reads the file. A missing file gives an empty document with <see cref="LoadStatus.NewFile"/>;
    /// a damaged one an empty document with <see cref="LoadStatus.Corrupt"/> and, when one could be
    /// made, the path of a copy of it.
    /// </summary>
    public LoadResult<ConnectionDocument> Load() => AtomicJsonFile.Load(_path, () => new ConnectionDocument());

    /// <summary>
    /// Writes the document whole through a side file, so a failed write leaves the old file. Throws
    /// <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/> when the folder
    /// doesn't take it.
    /// </summary>
    public void Save(ConnectionDocument document) => AtomicJsonFile.Save(_path, document);
}
