/*
 * Two independent background enumerations of the system font families are each started on first
 * use and cached for the life of the process. One collects every name a family goes by, for
 * checking whether a saved family is installed. The other collects the fixed-pitch families under
 * their US English names, for the picker's list. The Try methods never block: until the shared
 * task has finished, they return false. A family that throws is skipped, and a failed enumeration
 * of installed fonts gives an empty set, which IsInstalled treats as "everything installed".
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using FontFamily = System.Windows.Media.FontFamily;

namespace DirtyTS.Sessions;

/// <summary>
/// The machine's fixed-pitch font-family names, for the font picker. Enumerating
/// <see cref="Fonts.SystemFontFamilies"/> is done once on a background task and every picker
/// reads the cached, alphabetical result.
///
/// <para>Fixedness is measured rather than taken from a font's flags: a narrow glyph, a wide
/// glyph and a digit must all have the same advance width, and a font missing any of them is
/// rejected.</para>
/// </summary>
public static class MonospaceFonts
{
    /// <summary>
    /// Lazy's default thread-safe mode creates only one task, even when several pickers ask at
    /// once, so the fonts are enumerated at most once per process.
    /// </summary>
    private static readonly Lazy<Task<IReadOnlySet<string>>> Installed = new(() =>
        Task.Run(BuildInstalled));

    private static readonly Lazy<Task<Catalog>> Load = new(() => Task.Run(Build));

    /// <summary>
    /// What the OS has installed, enumerated once, off the calling thread. A picker filters
    /// its choices against this so one enumeration yields both the profiles kept and the "X is
    /// not installed here" warnings for the ones dropped.
    /// </summary>
    public static Task<IReadOnlySet<string>> LoadInstalledAsync() => Installed.Value;

    /// <summary>The enumerated font names, or false while still running.</summary>
    public static bool TryGetInstalled(out IReadOnlySet<string> names)
    {
        var task = LoadInstalledAsync();
        // Result is read only after IsCompletedSuccessfully is true, so this never waits on the
        // task.
        names = task.IsCompletedSuccessfully ? task.Result : null;
        return task.IsCompletedSuccessfully;
    }

    /// <summary>
    /// Whether a family is installed. An empty set means the enumeration failed, so every
    /// family counts as installed.
    /// </summary>
    public static bool IsInstalled(IReadOnlySet<string> names, string family) =>
        names.Count == 0 || names.Contains(family);

    private static IReadOnlySet<string> BuildInstalled()
    {
        var watch = Stopwatch.StartNew();
        // Comparison ignores case, so a saved family name matches however its letters were cased.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var family in Fonts.SystemFontFamilies)
            {
                // A family that throws while its names are read is skipped, and the rest are still
                // collected.
                try
                {
                    // FamilyNames is keyed by language, and a given font may carry several
                    // (English plus localisations), so every value rather than one culture.
                    if (!string.IsNullOrWhiteSpace(family.Source))
                    {
                        found.Add(family.Source);
                    }

                    foreach (var name in family.FamilyNames.Values)
                    {
                        found.Add(name);
                    }
                }
                catch (Exception)
                {
                }
            }

            Diagnostics.AppLog.Write($"installed fonts: {found.Count} family names in {watch.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            Diagnostics.AppLog.Write("installed fonts failed: " + ex.GetType().Name);
            found.Clear(); // no filter rather than wrong advice
        }

        return found;
    }

    /// <summary>
    /// The fixed-pitch families on this machine, alphabetical, de-duplicated.
    /// </summary>
    public static Task<Catalog> LoadAsync() => Load.Value;

    /// <summary>The catalog, or false while still running — for callers that refresh from
    /// their own event handlers rather than awaiting.</summary>
    public static bool TryGetLoaded(out Catalog catalog)
    {
        var task = LoadAsync();
        catalog = task.IsCompletedSuccessfully ? task.Result : null;
        return task.IsCompletedSuccessfully;
    }

    private static Catalog Build()
    {
        var watch = Stopwatch.StartNew();
        // The case-insensitive SortedSet both keeps the list alphabetical and drops duplicates, so
        // two families sharing an English name appear once.
        var monospace = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var english = XmlLanguage.GetLanguage("en-us");
            foreach (var family in Fonts.SystemFontFamilies)
            {
                try
                {
                    // The en-us name keeps the list the same whatever the UI language, and Source
                    // stands in when that name is missing or blank.
                    var name = family.FamilyNames.TryGetValue(english, out var named) && !string.IsNullOrWhiteSpace(named)
                        ? named
                        : family.Source;
                    if (!string.IsNullOrWhiteSpace(name) && IsFixedPitch(family))
                    {
                        monospace.Add(name);
                    }
                }
                catch (Exception)
                {
                }
            }

            Diagnostics.AppLog.Write($"font list: {monospace.Count} fixed-pitch families in {watch.ElapsedMilliseconds} ms");
        }
        catch (Exception ex)
        {
            Diagnostics.AppLog.Write("font list failed: " + ex.GetType().Name);
        }

        // After a failure, whatever was gathered before the exception is still returned, so the
        // list may be partial or empty.
        return new Catalog(monospace.ToList());
    }

    /// <summary>
    /// Fixed-pitch when <c>i</c>, <c>W</c> and <c>0</c> all advance the same; a font without
    /// a glyph for any of them is not.
    /// </summary>
    private static bool IsFixedPitch(FontFamily family)
    {
        // A family with no glyph typeface for the regular face has no advance widths to compare,
        // so it is rejected.
        if (!new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
            .TryGetGlyphTypeface(out var glyphs))
        {
            return false;
        }

        double? advance = null;
        // The first character only records its width, and each later one must match it: in a
        // proportional font a narrow i and a wide W differ, so the check stops at W.
        foreach (var ch in "iW0")
        {
            if (!glyphs.CharacterToGlyphMap.TryGetValue(ch, out var index))
            {
                return false; // no cell to fit at all
            }

            var width = glyphs.AdvanceWidths[index];
            // The tolerance absorbs floating-point noise in the em-relative advance widths.
            if (advance is { } first && Math.Abs(first - width) > 0.000001)
            {
                return false;
            }

            advance = width;
        }

        return true;
    }

    public sealed record Catalog(IReadOnlyList<string> Monospace);
}
