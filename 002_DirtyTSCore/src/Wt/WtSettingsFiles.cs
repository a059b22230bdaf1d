/*
 * Enumerates every settings file the terminal's three installs and two fragment scopes expose,
 * deriving all paths from the two root folders fixed at construction, and reads any one of them
 * into a three-state result. Candidates lists the three settings.json paths first, then
 * AddFragments walks each fragment root's namespace folders through List, which sorts what it
 * finds and returns null for a folder that exists but cannot be listed. WatchTargets is built from
 * the same path properties as Candidates. ReadText opens one candidate with shared access and a
 * size ceiling. Nothing changes after construction, so members can be called in any order.
 */
using DirtyTS.Core.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace DirtyTS.Core.Wt;

/// <summary>One settings file either source reads.</summary>
public sealed record WtSettingsFile(string Path, WtSettingsKind Kind, string Label,
                                    string FragmentSource = null);

/// <summary>
/// A file reduced to what reading it can say happened. The tri-state is not a stand-in for
/// sloppy exception handling - it is the shape of the problem. Nothing can tell "the file is
/// gone" apart from "the file has nothing in it" from outside: a stall strategy or an ACL edit
/// leaves the inode in place with no length, so the seal cannot sit on metadata. The difference
/// has to be said at the read, where it is still knowable.
/// </summary>
public readonly record struct WtFileText(WtFileState State, string Text)
{
    /// <summary>
    /// Only Of carries text; Missing and Failed leave Text null, so State must be checked before
    /// Text is used.
    /// </summary>
    public static WtFileText Missing => new(WtFileState.Missing, null);
    public static WtFileText Failed => new(WtFileState.Failed, null);
    public static WtFileText Of(string text) => new(WtFileState.Read, text);
}

/// <summary>One folder to watch, with the filter and scope that go with it.</summary>
public sealed record WtWatchTarget(string Folder, string Filter, bool IncludeSubfolders);

/// <summary>
/// The exact set of files WT reads - dirtyTS's whole world of knowledge. This is the one place
/// stable, preview and unpackaged are enumerated and in what order, and also where the machine
/// scope sits: an admin's computer-wide profiles are in the window, are not editable from it,
/// and would silently vanish the moment they were merged onto the user's own.
/// </summary>
public sealed class WtSettingsFiles : IWtSettingsSource
{
    /// <summary>
    /// Package family names, used only through PackageState to form each package's LocalState
    /// folder.
    /// </summary>
    private const string StablePackage = "Microsoft.WindowsTerminal_8wekyb3d8bbwe";
    private const string PreviewPackage = "Microsoft.WindowsTerminalPreview_8wekyb3d8bbwe";

    /// <summary>What one source may read at once.
    /// A ceiling, not a budget: a settings.json that keeps growing must stop being read
    /// rather than be read without end.
    /// Thirty-one profiles and a theme set is far under a megabyte.</summary>
    public long MaxBytes { get; init; } = 16 * 1024 * 1024;

    private readonly string _localAppData;
    private readonly string _programData;

    /// <summary>
    /// Uses the current user's local app data for the three installs and user fragments, and the
    /// machine-wide common app data for machine fragments.
    /// </summary>
    public WtSettingsFiles()
        : this(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
               Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) { }

    /// <summary>
    /// Roots are stored unchecked; a null root makes Path.Combine throw the first time a path is
    /// built from it.
    /// </summary>
    public WtSettingsFiles(string localAppData, string programData)
    {
        _localAppData = localAppData;
        _programData = programData;
    }

    // The roots the candidates and the watcher are both cut from: keeping them one place is
    // what lets files appearing under a folder nobody watches be impossible rather than unseen.
    private string PackageState(string package) =>
        System.IO.Path.Combine(_localAppData, "Packages", package, "LocalState");

    private string Unpackaged => System.IO.Path.Combine(_localAppData, "Microsoft", "Windows Terminal");
    private string LocalFragments => System.IO.Path.Combine(Unpackaged, "Fragments");
    private string MachineFragments => System.IO.Path.Combine(_programData, "Microsoft",
                                                               "Windows Terminal", "Fragments");

    /// <summary>
    /// The folders that, if they change, mean the set of candidates has changed too - the
    /// files' own write times being only half of that. The package state folder is watched
    /// rather than the settings.json in it: an editor's atomic save moves one name over
    /// another. Both fragment roots and their subfolders: a scope's first file
    /// appears inside a folder that did not exist.
    /// </summary>
    public IReadOnlyList<WtWatchTarget> WatchTargets =>
    [
        new WtWatchTarget(PackageState(StablePackage), "settings.json", false),
        new WtWatchTarget(PackageState(PreviewPackage), "settings.json", false),
        new WtWatchTarget(Unpackaged, "settings.json", false),
        new WtWatchTarget(LocalFragments, "*.json", IncludeSubfolders: true),
        new WtWatchTarget(MachineFragments, "*.json", IncludeSubfolders: true),
    ];

    /// <summary>
    /// Every file that could sit behind WT right now. A missing package or fragment folder is
    /// not an error - any of the three installs can be simply absent.
    /// </summary>
    public IReadOnlyList<WtSettingsFile> Candidates()
    {
        // The order is fixed: stable, preview and unpackaged settings, then user fragments before
        // machine fragments.
        var files = new List<WtSettingsFile>
        {
            new(System.IO.Path.Combine(PackageState(StablePackage), "settings.json"),
                WtSettingsKind.Settings, "stable"),
            new(System.IO.Path.Combine(PackageState(PreviewPackage), "settings.json"),
                WtSettingsKind.Settings, "preview"),
            new(System.IO.Path.Combine(Unpackaged, "settings.json"),
                WtSettingsKind.Settings, "unpackaged"),
        };

        // For example, a user root holding folder Foo with b.json and a.json adds "user fragment
        // Foo/a.json" and then "user fragment Foo/b.json", each with FragmentSource Foo.
        AddFragments(files, LocalFragments, "user");
        AddFragments(files, MachineFragments, "machine");
        return files;
    }

    /// <summary>
    /// A fragment folder is <c>Fragments\{ProviderNamespace}\{file}.json</c>; the namespace is
    /// the handle the cascade uses. A file directly under the root has no namespace and never
    /// cascades.
    /// </summary>
    private static void AddFragments(List<WtSettingsFile> files, string root, string scope)
    {
        // An absent root gives an empty list and adds nothing; null comes back only when the
        // folder exists but listing it fails.
        var apps = List(root, () => Directory.GetDirectories(root));
        if (apps == null)
        {
            // The folder is there but cannot be read: keep it visible to status.
            files.Add(new WtSettingsFile(root, WtSettingsKind.Fragment, $"{scope} fragments folder"));
            // The root itself stands in as the entry, so Path names a folder here rather than a
            // file.
            return;
        }

        foreach (var app in apps)
        {
            // GetFileName on a folder path yields its last segment, which is the namespace used as
            // FragmentSource.
            var source = System.IO.Path.GetFileName(app);
            var jsons = List(app, () => Directory.GetFiles(app, "*.json"));
            if (jsons == null)
                // An unreadable namespace cascades to nothing - and saying so beats reading
                // as though there were no fragment for it at all.
            {
                files.Add(new WtSettingsFile(app, WtSettingsKind.Fragment,
                                             $"{scope} fragment {source}",
                                             FragmentSource: source));
                continue;
            }

            // Only the top level of each namespace folder is listed, and json files sitting
            // directly under the root are never listed, since the root is only asked for its
            // subfolders.
            foreach (var json in jsons)
                files.Add(new WtSettingsFile(json, WtSettingsKind.Fragment,
                                             $"{scope} fragment {source}/{System.IO.Path.GetFileName(json)}",
                                             FragmentSource: source));
        }
    }

    // Sorted because the cascade is read as a set but treated as ordered: the result must not
    // move with the directory's own enumeration order, which is whatever the file system returns.
    private static string[] List(string folder, Func<string[]> list)
    {
        try
        {
            // Checking first turns a missing folder into an empty result without going through an
            // exception.
            if (!Directory.Exists(folder)) return Array.Empty<string>();          // absent is normal
            var found = list();
            // Sorts the returned array in place, ordinal and case-insensitive, so "a.json" and
            // "B.json" always come out in that order.
            Array.Sort(found, StringComparer.OrdinalIgnoreCase);
            return found;
        }
        catch (DirectoryNotFoundException) { return Array.Empty<string>(); }      // vanished between the two calls
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        { return null; }                                                          // present but unreadable
    }

    /// <summary>
    /// Whole-file snapshot, bounded and shared-read, so WT can go on writing and replacing the
    /// file while it is read.
    /// </summary>
    public WtFileText ReadText(WtSettingsFile file)
    {
        try
        {
            using var stream = new FileStream(file.Path, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
            // With the default ceiling of 16 * 1024 * 1024 = 16,777,216 bytes, a file of
            // 16,777,217 bytes returns Failed before any text is decoded.
            if (stream.Length > MaxBytes)
                return WtFileText.Failed;     // not missing - reading "missing" would seal as appearing

            // A byte order mark decides the encoding; without one the reader falls back to UTF-8.
            using var reader = new StreamReader(stream, true);
            return WtFileText.Of(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        { return WtFileText.Missing; }        // between listing and opening
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        { return WtFileText.Failed; }
    }
}
