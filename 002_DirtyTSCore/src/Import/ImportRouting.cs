/*
 * Tells which import a chosen file goes to, by its extension: a .dtsx is a DirtyTS file, an .rtsz
 * a Royal TS document (converted by the export script first), a .json the export script's hand-off
 * file. Anything else is refused before it is read.
 */
namespace DirtyTS.Core.Import;

/// <summary>Routes a file chosen for import to its importer.</summary>
public static class ImportRouting
{
    /// <summary>The kind of <paramref name="path"/>, from its extension, in any case.</summary>
    public static ImportFileKind Classify(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".dtsx" => ImportFileKind.Dtsx,
        ".rtsz" => ImportFileKind.RoyalDocument,
        ".json" => ImportFileKind.RoyalHandOff,
        _ => ImportFileKind.Unsupported,
    };

    /// <summary>The name an import from <paramref name="path"/> goes by: the file's name without
    /// its folder or extension.</summary>
    public static string SourceName(string path) => Path.GetFileNameWithoutExtension(path);
}
