/*
 * These tests read Windows Terminal profiles and sync them into a managed folder of the tree.
 * WtProfileReader.Read takes a settings source, a WSL distro list and a file probe. It returns
 * either Unreadable with a reason, or Ok with the profiles, the labels of inputs it could not
 * fully read, and the ids of profiles it left out but keeps. WtSync.Plan compares that result with
 * the managed folder and the index and lists adds, updates, removes and ids awaiting removal
 * without touching the tree. WtSync.Apply carries the plan out, after which the tests rebuild the
 * index. Most reading tests use the in-memory FakeSource; the first test and the size test write
 * real files.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Tree;
using DirtyTS.Core.Wt;

namespace DirtyTS.Core.Tests;

/// <summary>Reading Windows Terminal's settings and keeping the managed folder level with them.</summary>
public sealed class WtTests : IDisposable
{
    // Windows Terminal's own profile ids for these names, as found in real settings files.
    private static readonly Guid CmdGuid = Guid.Parse("0caa0dad-35be-5f56-a8ff-afceeeaa6101");
    private static readonly Guid WinPsGuid = Guid.Parse("61c54bbd-c2c6-5271-96e7-009a87ff44bf");
    private static readonly Guid UbuntuGuid = Guid.Parse("2c4de342-38b7-51cf-b940-2309a097f518");
    private static readonly Guid ToolGuid = Guid.Parse("aaaaaaaa-0000-4000-8000-000000000001");
    private static readonly Guid ToolBGuid = Guid.Parse("aaaaaaaa-0000-4000-8000-000000000002");

    /// <summary>
    /// Created only by Write, since this class has no constructor. When a test writes nothing,
    /// Directory.Delete throws DirectoryNotFoundException, which is an IOException and so is
    /// ignored too.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dts-wt-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    // ---- the jobs ------------------------------------------------------------------------------

    [Fact]
    public void Installed_settings_and_fragments_are_read_into_profiles()
    {
        // local and machine are the two roots WtSettingsFiles is given. User settings and
        // fragments go under the local root, the Corp fragment under the machine root.
        var local = Path.Combine(_dir, "local");
        var machine = Path.Combine(_dir, "machine");
        var wt = Path.Combine(local, "Microsoft", "Windows Terminal");
        // With $$ only doubled braces interpolate, so {{{CmdGuid}}} writes the id inside one
        // literal pair of braces.
        Write(Path.Combine(wt, "settings.json"), $$"""
            // the user's file: comments and trailing commas are allowed
            {
              "profiles": {
                "defaults": { "startingDirectory": "%USERPROFILE%" },
                "list": [
                  { "guid": "{{{CmdGuid}}}", "name": "Command Prompt" },
                  { "guid": "{{{WinPsGuid}}}", "name": "Windows PowerShell", "hidden": true },
                  { "guid": "{{{UbuntuGuid}}}", "name": "Ubuntu", "source": "Windows.Terminal.Wsl", "startingDirectory": "~" },
                  { "guid": "{{{ToolGuid}}}", "name": "Tool", "source": "Tools" },
                ],
              },
            }
            """);
        // Tool B is a new profile that exists only in a fragment.
        Write(Path.Combine(wt, "Fragments", "Tools", "b.json"),
            $$"""{ "profiles": [ { "guid": "{{{ToolBGuid}}}", "name": "Tool B", "commandline": "b.exe" } ] }""");
        // A.json updates Tool, which the settings list under source Tools. Its command line and
        // elevation are used, but the settings' name Tool wins over the fragment's.
        Write(Path.Combine(wt, "Fragments", "Tools", "A.json"),
            $$"""{ "profiles": [ { "guid": "{{{ToolGuid}}}", "name": "Not this name", "commandline": "tool.exe --x", "elevate": true } ] }""");
        Write(Path.Combine(wt, "Fragments", "loose.json"), "{}");   // not in a namespace folder: never read
        // A machine fragment that updates Command Prompt's starting directory by its id.
        Write(Path.Combine(machine, "Microsoft", "Windows Terminal", "Fragments", "Corp", "x.json"),
            $$"""{ "profiles": [ { "updates": "{{{CmdGuid}}}", "startingDirectory": "C:\\work" } ] }""");
        var files = new WtSettingsFiles(local, machine);

        // The three fixed settings labels come first, then user fragments by folder and file
        // (A.json before b.json), then machine fragments.
        Assert.Equal(new[] { "stable", "preview", "unpackaged", "user fragment Tools/A.json", "user fragment Tools/b.json",
                             "machine fragment Corp/x.json" },
                     files.Candidates().Select(c => c.Label));
        // Ubuntu is the one installed distro, and the probe finds no files.
        var result = WtProfileReader.Read(files, new FakeWsl(["Ubuntu"]), new FakeProbe());

        var ok = Assert.IsType<WtReadResult.Ok>(result);
        Assert.True(ok.Complete);
        // Command Prompt, known by its id, gets the full cmd.exe path and the machine fragment's
        // C:\work. Windows PowerShell is hidden and left out. Ubuntu's ~ becomes a wsl --cd
        // argument with an empty starting directory. Tool takes the fragment's command line and
        // elevation plus the defaults' %USERPROFILE%. Orders run 0 to 3 through the settings list
        // and then the fragments.
        Assert.Equal(new WtProfile[]
        {
            new(CmdGuid, "Command Prompt", "%SystemRoot%\\System32\\cmd.exe", "C:\\work", false, 0),
            new(UbuntuGuid, "Ubuntu", "wsl.exe -d \"Ubuntu\" --cd \"~\"", "", false, 1),
            new(ToolGuid, "Tool", "tool.exe --x", "%USERPROFILE%", true, 2),
            new(ToolBGuid, "Tool B", "b.exe", "%USERPROFILE%", false, 3),
        }, ok.Profiles);
    }

    [Fact]
    public void Sync_adds_refreshes_reorders_and_removes_a_profile_only_when_missing_twice()
    {
        // The managed folder already holds the user's Notes folder, which sync leaves in place.
        var (root, wt, index) = Tree(new Folder { Name = "Notes" });
        var p1 = Profile("One", 0);
        var p2 = Profile("Two", 1);
        var p3 = Profile("Three", 2);

        // None of the three profiles is in the folder yet, so each plans as an add of a Local
        // connection carrying the profile id.
        var first = WtSync.Plan(wt, Read(p1, p2, p3), index);
        Assert.Equal(new[] { "One", "Two", "Three" }, first.Adds.Select(c => c.Name));
        Assert.All(first.Adds, c => Assert.Equal(ConnectionType.Local, c.Type));
        Assert.Equal(p1.Guid, first.Adds[0].Local.ProfileGuid);
        WtSync.Apply(wt, first);
        // Apply edits the folder's Children directly, so the index is rebuilt by hand.
        index.Rebuild();
        // Adds go after Notes, in profile order.
        Assert.Equal(new[] { "Notes", "One", "Two", "Three" }, wt.Children.Select(c => c.Name));

        // The user colours a tile; Windows Terminal renames One, moves Three first and drops Two.
        var tileOne = (Connection)wt.Children[1];
        tileOne.Color = "#FF0000";
        // One is renamed Uno at order 1, Three moves to order 0, and Two is absent.
        var second = WtSync.Plan(wt, Read(p3 with { Order = 0 }, p1 with { Name = "Uno", Order = 1 }), index);

        Assert.Equal("One", tileOne.Name);   // planning changes nothing
        // An update pairs the existing node with a replacement that keeps its id and the user's
        // colour and takes the new name.
        var (existing, updated) = Assert.Single(second.Updates);
        Assert.Same(tileOne, existing);
        Assert.Equal(("Uno", "#FF0000", tileOne.Id), (updated.Name, updated.Color, updated.Id));
        // The order changed, so Reordered is set. Two is missing for the first time, so it only
        // awaits removal.
        Assert.True(second.Reordered);
        Assert.Empty(second.Removes);
        Assert.Equal(new[] { p2.Guid }, second.AwaitingRemoval);
        WtSync.Apply(wt, second);
        index.Rebuild();
        // Three and Uno follow the new profile order, and Two, still present, comes after them.
        Assert.Equal(new[] { "Notes", "Three", "Uno", "Two" }, wt.Children.Select(c => c.Name));

        // Passing the awaiting ids back as previouslyAbsent makes this Two's second absence.
        var third = WtSync.Plan(wt, Read(p3 with { Order = 0 }, p1 with { Name = "Uno", Order = 1 }), index,
            previouslyAbsent: second.AwaitingRemoval);

        Assert.Equal(new[] { "Two" }, third.Removes.Select(c => c.Name));
        Assert.Empty(third.Updates);
        // Summary counts adds, updates and removes in that order.
        Assert.Equal("adds 0, updates 0, removes 1", third.Summary);
        WtSync.Apply(wt, third);
        Assert.Equal(new[] { "Notes", "Three", "Uno" }, wt.Children.Select(c => c.Name));
        Assert.Same(root, index.Root);
    }

    // ---- reading: what can't be read --------------------------------------------------------------

    [Fact]
    public void No_readable_settings_file_is_unreadable_and_says_why()
    {
        // The first source has no candidate files. The second has a stable settings file whose
        // null text means it exists but can't be read.
        var none = WtProfileReader.Read(new FakeSource(), new FakeWsl([]), new FakeProbe());
        var failed = WtProfileReader.Read(new FakeSource().Settings("stable", null), new FakeWsl([]), new FakeProbe());

        Assert.Equal("No Windows Terminal settings file was found.", Assert.IsType<WtReadResult.Unreadable>(none).Reason);
        Assert.Equal("The Windows Terminal settings file could not be read.", Assert.IsType<WtReadResult.Unreadable>(failed).Reason);
    }

    [Fact]
    public void Settings_without_a_profiles_list_read_as_incomplete()
    {
        // Valid JSON with no profiles key.
        var result = WtProfileReader.Read(new FakeSource().Settings("stable", "{ \"theme\": \"dark\" }"),
            new FakeWsl([]), new FakeProbe());

        var ok = Assert.IsType<WtReadResult.Ok>(result);
        Assert.Empty(ok.Profiles);
        // The read is still Ok, but the file's label is listed as incomplete.
        Assert.Equal(new[] { "stable" }, ok.Incomplete);
    }

    [Fact]
    public void A_broken_fragment_makes_the_read_incomplete_but_keeps_the_settings_profiles()
    {
        // The fragment's JSON is cut off.
        var source = new FakeSource()
            .Settings("stable", ListOf($$"""{ "guid": "{{{ToolGuid}}}", "name": "Tool", "commandline": "t.exe" }"""))
            .Fragment("user fragment X/a.json", "X", "{ \"profiles\": [ oops");

        var ok = Assert.IsType<WtReadResult.Ok>(WtProfileReader.Read(source, new FakeWsl([]), new FakeProbe()));

        // The settings' own profile survives the broken fragment.
        Assert.Equal("Tool", Assert.Single(ok.Profiles).Name);
        Assert.Equal(new[] { "user fragment X/a.json" }, ok.Incomplete);
        Assert.False(ok.Complete);
    }

    // ---- reading: which profiles are taken ----------------------------------------------------

    [Fact]
    public void Profiles_that_cannot_be_imported_are_left_out_and_only_an_uninstalled_apps_profile_is_kept()
    {
        var gone = Guid.NewGuid();
        var source = new FakeSource().Settings("stable", $$"""
            {
              "disabledProfileSources": [ "Off.Source" ],
              "profiles": { "list": [
                { "guid": "not-a-guid", "name": "Bad id", "commandline": "x.exe" },
                { "guid": "{{{Guid.NewGuid()}}}", "name": "  ", "commandline": "x.exe" },
                { "guid": "{{{Guid.NewGuid()}}}", "name": "Disabled", "source": "off.source", "commandline": "x.exe" },
                { "guid": "{{{Guid.NewGuid()}}}", "name": "Azure", "source": "Windows.Terminal.Azure" },
                { "guid": "{{{Guid.NewGuid()}}}", "name": "Hidden", "commandline": "x.exe", "hidden": true },
                { "guid": "{{{Guid.NewGuid()}}}", "name": "VS", "source": "Windows.Terminal.VisualStudio" },
                { "guid": "{{{gone}}}", "name": "From an uninstalled app", "source": "Some.App" },
                { "guid": "{{{ToolGuid}}}", "name": "Plain" }
              ] }
            }
            """);

        // Left out: an id that is not a guid, a blank name, a source in disabledProfileSources
        // (matched despite different case), the Azure and Visual Studio sources, and a hidden
        // profile.
        var ok = Assert.IsType<WtReadResult.Ok>(WtProfileReader.Read(source, new FakeWsl([]), new FakeProbe()));

        // A profile with no source and no command line opens the default shell.
        Assert.Equal(new WtProfile(ToolGuid, "Plain", "cmd.exe", "", false, 0), Assert.Single(ok.Profiles));
        // Of all the left-out profiles, only the one from Some.App is listed as kept.
        Assert.Equal(new[] { gone }, ok.Kept);
        Assert.True(ok.Complete);
    }

    [Fact]
    public void PowerShell_profiles_resolve_to_the_install_that_exists_and_a_missing_one_is_kept()
    {
        // The probe compares the raw path, with its environment variable unexpanded.
        const string pwsh7 = "%ProgramFiles%\\PowerShell\\7\\pwsh.exe";
        var preferred = Guid.NewGuid();
        var x86 = Guid.NewGuid();
        FakeSource Source() => new FakeSource().Settings("stable", ListOf(
            $$"""{ "guid": "{{{preferred}}}", "name": "PowerShell", "source": "Windows.Terminal.PowershellCore" }""",
            $$"""{ "guid": "{{{x86}}}", "name": "PowerShell 7 (x86)", "source": "Windows.Terminal.PowershellCore" }"""));

        // pwsh.exe on PATH is used bare. Otherwise the installed path is used, wrapped in quotes.
        // With neither, both profiles are left out.
        var onPath = (WtReadResult.Ok)WtProfileReader.Read(Source(), new FakeWsl([]), new FakeProbe(onPath: ["pwsh.exe"]));
        var installed = (WtReadResult.Ok)WtProfileReader.Read(Source(), new FakeWsl([]), new FakeProbe(existing: [pwsh7]));
        var absent = (WtReadResult.Ok)WtProfileReader.Read(Source(), new FakeWsl([]), new FakeProbe());

        // Where pwsh is found, only one of the two profiles is taken.
        Assert.Equal("pwsh.exe", Assert.Single(onPath.Profiles).CommandLine);
        Assert.Equal("\"" + pwsh7 + "\"", Assert.Single(installed.Profiles).CommandLine);
        Assert.Empty(absent.Profiles);
        // When no install exists, both PowerShell profiles are kept rather than dropped.
        Assert.Equal(new[] { preferred, x86 }.Order(), absent.Kept.Order());
    }

    [Fact]
    public void WSL_profiles_are_kept_when_the_distro_list_is_unreadable_or_the_distro_is_gone()
    {
        FakeSource Source() => new FakeSource().Settings("stable", ListOf(
            $$"""{ "guid": "{{{UbuntuGuid}}}", "name": "Ubuntu", "source": "Windows.Terminal.Wsl" }"""));

        // Null names means the distro list could not be read.
        var unreadable = (WtReadResult.Ok)WtProfileReader.Read(Source(), new FakeWsl(null), new FakeProbe());
        var uninstalled = (WtReadResult.Ok)WtProfileReader.Read(Source(), new FakeWsl(["Debian"]), new FakeProbe());

        Assert.Empty(unreadable.Profiles);
        // An unreadable distro list marks the read incomplete under its own label and keeps the
        // profile.
        Assert.Equal(new[] { "WSL distro list" }, unreadable.Incomplete);
        Assert.Equal(new[] { UbuntuGuid }, unreadable.Kept);
        Assert.Empty(uninstalled.Profiles);
        // A distro that is merely not installed leaves the read complete, and the profile is still
        // kept.
        Assert.True(uninstalled.Complete);
        Assert.Equal(new[] { UbuntuGuid }, uninstalled.Kept);
    }

    [Fact]
    public void A_Linux_starting_directory_is_dropped_and_passed_to_wsl_only_when_it_has_no_cd_of_its_own()
    {
        // A non-WSL command, a wsl.exe line with its own --cd, and a wsl.exe launched through a
        // quoted full path.
        var source = new FakeSource().Settings("stable", ListOf(
            $$"""{ "guid": "{{{Guid.NewGuid()}}}", "name": "Git Bash", "commandline": "bash.exe", "startingDirectory": "/home/me" }""",
            $$"""{ "guid": "{{{Guid.NewGuid()}}}", "name": "Own cd", "commandline": "wsl.exe --cd /tmp", "startingDirectory": "\\\\wsl$\\Ubuntu\\home" }""",
            $$"""{ "guid": "{{{Guid.NewGuid()}}}", "name": "Quoted", "commandline": "\"C:\\Windows\\System32\\wsl.exe\" -d Debian", "startingDirectory": "~/src" }"""));

        var ok = (WtReadResult.Ok)WtProfileReader.Read(source, new FakeWsl([]), new FakeProbe());

        // bash.exe simply loses /home/me. Own cd already passes --cd, so its \\wsl$ directory is
        // dropped and nothing is added. Quoted is still seen as wsl.exe, so ~/src is appended as a
        // quoted --cd. Every starting directory ends up empty.
        Assert.Equal(new[] { ("bash.exe", ""), ("wsl.exe --cd /tmp", ""), ("\"C:\\Windows\\System32\\wsl.exe\" -d Debian --cd \"~/src\"", "") },
                     ok.Profiles.Select(p => (p.CommandLine, p.StartingDirectory)));
    }

    [Fact]
    public void Settings_files_that_are_missing_or_too_large_read_as_such()
    {
        var path = Path.Combine(_dir, "settings.json");
        Write(path, "{ \"profiles\": [] }");
        // The file is 18 bytes, over the limit of 5, so it reads as Failed, while a path that does
        // not exist reads as Missing.
        var files = new WtSettingsFiles(_dir, _dir) { MaxBytes = 5 };

        Assert.Equal(WtFileState.Failed, files.ReadText(new WtSettingsFile(path, WtSettingsKind.Settings, "x")).State);
        Assert.Equal(WtFileState.Missing,
            files.ReadText(new WtSettingsFile(Path.Combine(_dir, "no", "settings.json"), WtSettingsKind.Settings, "y")).State);
    }

    // ---- sync: what holds a removal back ------------------------------------------------------

    [Fact]
    public void An_unreadable_read_plans_nothing_and_applying_it_leaves_the_folder()
    {
        var (_, wt, index) = Tree();
        var tile = Tile(Profile("One", 0));
        wt.Children.Add(tile);
        index.Rebuild();

        // The tile's profile is already once absent, yet the result is Unreadable.
        var plan = WtSync.Plan(wt, new WtReadResult.Unreadable("gone"), index, previouslyAbsent: new HashSet<Guid> { tile.Local.ProfileGuid!.Value });
        WtSync.Apply(wt, plan);

        // Nothing is planned, not even an awaiting removal, so the tile stays.
        Assert.True(plan.IsEmpty);
        Assert.Empty(plan.AwaitingRemoval);
        Assert.Same(tile, Assert.Single(wt.Children));
    }

    [Fact]
    public void A_missing_profile_is_not_removed_after_an_incomplete_read_or_while_the_reader_keeps_it()
    {
        var (_, wt, index) = Tree();
        var one = Profile("One", 0);
        var two = Profile("Two", 1);
        wt.Children.AddRange([Tile(one), Tile(two)]);
        index.Rebuild();
        var absent = new HashSet<Guid> { two.Guid };

        // The Ok result's second argument lists incomplete inputs, here stable, so Two's second
        // absence does not count.
        var incomplete = WtSync.Plan(wt, new WtReadResult.Ok([one], ["stable"]), index, previouslyAbsent: absent);
        // Here the read is complete, but the reader reports Two as kept.
        var kept = WtSync.Plan(wt, new WtReadResult.Ok([one], []) { Kept = new HashSet<Guid> { two.Guid } }, index, previouslyAbsent: absent);

        Assert.Empty(incomplete.Removes);
        Assert.Empty(incomplete.AwaitingRemoval);
        Assert.Empty(kept.Removes);
        Assert.Empty(kept.AwaitingRemoval);
        Assert.True(kept.IsEmpty);
    }

    [Fact]
    public void A_profile_whose_id_another_item_already_has_is_skipped_and_logged_once()
    {
        // An Ssh connection outside the managed folder whose id a profile then reuses.
        var clash = new Connection { Name = "Mine", Type = ConnectionType.Ssh };
        var (_, wt, index) = Tree();
        index.Root.Children.Add(clash);
        index.Rebuild();
        var profile = new WtProfile(clash.Id, "Clash", "x.exe", "", false, 0);
        var lines = new List<string>();
        var logged = new HashSet<Guid>();

        // The shared set remembers collisions already logged, so the second plan writes no second
        // line.
        var plan = WtSync.Plan(wt, Read(profile), index, lines.Add, collisionsLogged: logged);
        WtSync.Plan(wt, Read(profile), index, lines.Add, collisionsLogged: logged);

        Assert.True(plan.IsEmpty);
        Assert.Empty(plan.Adds);
        Assert.Single(lines);
    }

    // ---- helpers --------------------------------------------------------------------------------

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Wraps the given profile objects in the settings' profiles.list shape.
    /// </summary>
    private static string ListOf(params string[] profiles) =>
        "{ \"profiles\": { \"list\": [ " + string.Join(", ", profiles) + " ] } }";

    /// <summary>
    /// Each call makes a fresh id and a command line from the name: One gives one.exe.
    /// </summary>
    private static WtProfile Profile(string name, int order) =>
        new(Guid.NewGuid(), name, name.ToLowerInvariant() + ".exe", "", false, order);

    private static WtReadResult.Ok Read(params WtProfile[] profiles) => new(profiles, []);

    /// <summary>
    /// The connection's id is the profile's guid, and Local carries the profile's settings and its
    /// id.
    /// </summary>
    private static Connection Tile(WtProfile p) => new()
    {
        Id = p.Guid, Name = p.Name, Type = ConnectionType.Local,
        Local = new() { CommandLine = p.CommandLine, StartingDirectory = p.StartingDirectory, Elevated = p.Elevated, ProfileGuid = p.Guid },
    };

    /// <summary>
    /// Builds Root holding a folder marked as managed by Windows Terminal, with the given nodes
    /// inside, plus an index over Root.
    /// </summary>
    private static (Folder Root, Folder Wt, TreeIndex Index) Tree(params TreeNode[] inWt)
    {
        var wt = new Folder { Name = Managed.FolderName, ManagedBy = Managed.WindowsTerminal };
        wt.Children.AddRange(inWt);
        var root = new Folder { Name = "Root", Children = [wt] };
        return (root, wt, new TreeIndex(root));
    }

    private sealed class FakeSource : IWtSettingsSource
    {
        private readonly List<(WtSettingsFile File, WtFileText Text)> _files = [];

        /// <summary>A settings file; null text stands for one that exists but can't be read.</summary>
        public FakeSource Settings(string label, string? json) =>
            Add(new WtSettingsFile(label + ".json", WtSettingsKind.Settings, label), json);

        public FakeSource Fragment(string label, string source, string json) =>
            Add(new WtSettingsFile(label, WtSettingsKind.Fragment, label, source), json);

        private FakeSource Add(WtSettingsFile file, string? json)
        {
            _files.Add((file, json is null ? WtFileText.Failed : WtFileText.Of(json)));
            return this;
        }

        public IReadOnlyList<WtSettingsFile> Candidates() => _files.Select(f => f.File).ToList();

        /// <summary>
        /// Files are looked up by reference, so only the WtSettingsFile objects handed out by
        /// Candidates are found; any other makes Single throw.
        /// </summary>
        public WtFileText ReadText(WtSettingsFile file) => _files.Single(f => ReferenceEquals(f.File, file)).Text;
    }

    private sealed class FakeWsl(IReadOnlyList<string>? names) : IWslDistros
    {
        public IReadOnlyList<string>? Names() => names;
    }

    private sealed class FakeProbe(IReadOnlyCollection<string>? existing = null, IReadOnlyCollection<string>? onPath = null) : IWtFileProbe
    {
        /// <summary>
        /// Matching is exact on the given string, and a null collection matches nothing.
        /// </summary>
        public bool Exists(string rawPath) => existing?.Contains(rawPath) == true;
        public bool OnPath(string exe) => onPath?.Contains(exe) == true;
    }
}
