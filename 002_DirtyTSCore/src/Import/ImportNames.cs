namespace DirtyTS.Core.Import;

/// <summary>Naming rules for what an import creates.</summary>
public static class ImportNames
{
    /// <summary>
    /// <paramref name="name"/> itself when <paramref name="used"/> doesn't hold it yet, else the
    /// first free of "name (2)", "name (3)", ...; the result is added to <paramref name="used"/>.
    /// The set's comparer decides what counts as taken (the callers pass a case-insensitive one).
    /// </summary>
    public static string UniqueCredentialName(string name, HashSet<string> used)
    {
        string candidate = name;
        for (int n = 2; !used.Add(candidate); n++)
            candidate = $"{name} ({n})";
        return candidate;
    }
}
