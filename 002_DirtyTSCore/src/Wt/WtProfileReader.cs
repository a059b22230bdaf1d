using System.Text.Json;

namespace DirtyTS.Core.Wt;

// Reads the profiles out of Windows Terminal's settings file, so
// Settings > Import can offer them.
public static class WtProfileReader
{
    private static readonly Guid WindowsPowerShell = WtGuids.Legacy("Windows PowerShell");
    private static readonly Guid CommandPrompt = WtGuids.Legacy("cmd");
    private static readonly Guid PreferredPwsh = WtGuids.Legacy("PowerShell Core");

    private const string WslSource = "Windows.Terminal.Wsl";
    private const string PwshSource = "Windows.Terminal.PowershellCore";
    private const string AzureSource = "Windows.Terminal.Azure";
    private const string SshSource = "Windows.Terminal.SSH";
    private const string VsSource = "Windows.Terminal.VisualStudio";

    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly HashSet<string> NoSources = new();

    public static WtReadResult ReadInstalled(Action<string>? log = null) =>
        Read(new WtSettingsFiles(), new RegistryWslDistros(), new WtFileProbe(), log);

    public static WtReadResult Read(
        IWtSettingsSource source, IWslDistros wsl, IWtFileProbe files, Action<string>? log = null)
    {
        log ??= _ => { };

        var candidates = source.Candidates();

        // ---- profile specifications (settings.json and every parent) ------
        var byGuid = new Dictionary<Guid, Entry>();
        var specOrder = new List<Entry>();
        var incomplete = new List<string>();
        Parsed? firstSettings = null;
        var settingsRead = 0;

        foreach (var file in candidates.Where(f => f.Kind == WtSettingsKind.Settings))
        {
            var parsed = Load(source, file, incomplete, log);
            if (parsed is null) continue;

            settingsRead++;
            firstSettings ??= parsed;

            if (!parsed.HasProfiles)
            {
                // The file exists but never said which profiles it carries.
                // Nothing is conclusive from it, so it can't force a removal.
                incomplete.Add(file.Label);
                log($"WT: {file.Label} has no profiles list; nothing is removed this time");
            }

            foreach (var layer in parsed.List)
            {
                if (!TryGuid(layer.Guid, out var guid))
                {
                    log($"WT: profile '{layer.Name ?? "(unnamed)"}' in {file.Label} has no valid guid; skipped");
                    continue;
                }

                if (byGuid.ContainsKey(guid)) continue;

                var entry = new Entry(guid, layer, null, parsed.Defaults, parsed.Disabled);
                byGuid[guid] = entry;
                specOrder.Add(entry);
            }
        }

        if (firstSettings is null)
        {
            // None of the settings files could be read. We settled nothing.
            var why = incomplete.Count == 0
                ? "No Windows Terminal settings file was found."
                : "The Windows Terminal settings file could not be read.";

            log($"WT: unreadable ({incomplete.Count} settings file(s) could not be read)");
            return new WtReadResult.Unreadable(why);
        }

        // ---- fragments (apps and the PowerShell installer) ----------------
        var pendingUpdates = new List<(Layer Layer, string From)>();

        foreach (var file in candidates.Where(f => f.Kind == WtSettingsKind.Fragment))
        {
            var parsed = Load(source, file, incomplete, log);
            if (parsed is null) continue;

            foreach (var layer in parsed.List)
            {
                if (layer.Updates is not null)
                {
                    // A change to someone else's profile: it still has to be
                    // applied, and it may come from a fragment that appears
                    // before the one the profile itself lives in.
                    pendingUpdates.Add((layer, file.Label));
                    continue;
                }

                var taken = layer with { Source = layer.Source ?? file.FragmentSource };

                if (!TryGuid(taken.Guid, out var guid))
                {
                    log($"WT: profile '{taken.Name ?? "(unnamed)"}' in {file.Label} has no valid guid; skipped");
                    continue;
                }

                if (byGuid.TryGetValue(guid, out var existing))
                {
                    // settings.json is the user's saying so; a fragment never
                    // takes the profile from it.
                    existing.Fragment ??= taken;
                    continue;
                }

                var created = new Entry(guid, null, taken, firstSettings.Defaults, firstSettings.Disabled);
                byGuid[guid] = created;
                specOrder.Add(created);
            }
        }

        foreach (var (layer, from) in pendingUpdates)
        {
            if (TryGuid(layer.Updates, out var guid) && byGuid.TryGetValue(guid, out var entry))
                entry.Updates.Add(layer);
            else
                log($"WT: an update in {from} targets an unknown profile; skipped");
        }

        // ---- turn the specifications into profiles ------------------------
        var kept = new HashSet<Guid>();
        var resolver = new Resolver(wsl, files, log, incomplete, kept);
        var profiles = new List<WtProfile>();
        var hidden = 0;
        var skipped = 0;

        foreach (var entry in specOrder)
        {
            if (entry.All().Select(l => l.Hidden).FirstOrDefault(h => h.HasValue) == true)
            {
                hidden++;
                continue;
            }

            var name = entry.Specific().Select(l => l.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim();
            if (name is null)
            {
                // No layer gives it a name: there is nothing to show and
                // nothing to import.
                skipped++;
                log("WT: a profile without a name was skipped");
                continue;
            }

            var origin = entry.Specific().Select(l => l.Source).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            if (origin is not null && entry.Disabled.Contains(origin))
            {
                skipped++;
                continue;
            }

            // Azure Cloud Shell profiles: Windows Terminal connects them itself
            // when the profile is opened, so there is no command line here to
            // import.
            if (Is(origin, AzureSource))
            {
                skipped++;
                continue;
            }

            var command = entry.All().Select(l => l.CommandLine).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))
                          ?? resolver.Generated(entry.Guid, origin, name);

            if (command is null)
            {
                if (entry.Fragment is null && origin is not null
                    && !origin.StartsWith("Windows.Terminal.", StringComparison.OrdinalIgnoreCase))
                    kept.Add(entry.Guid);

                skipped++;
                continue;
            }

            var directory = entry.All().Select(l => l.StartingDirectory).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d)) ?? "";
            (command, directory) = WindowsDirectory(command, directory.Trim());

            var elevate = entry.All().Select(l => l.Elevate).FirstOrDefault(e => e.HasValue) == true;

            profiles.Add(new(entry.Guid, name, command, directory, elevate, profiles.Count));
        }

        log($"WT: {profiles.Count} profile(s) read from {settingsRead} settings file(s)"
            + $"; {hidden} hidden, {skipped} skipped"
            + (incomplete.Count == 0 ? "" : $"; incomplete ({string.Join(", ", incomplete)})"));

        return new WtReadResult.Ok(profiles, incomplete) { Kept = kept };
    }

    private static Parsed? Load(IWtSettingsSource source, WtSettingsFile file, List<string> incomplete, Action<string> log)
    {
        var read = source.ReadText(file);

        switch (read.State)
        {
            case WtFileState.Missing:
                return null;

            case WtFileState.Failed:
                incomplete.Add(file.Label);
                log($"WT: {file.Label} exists but could not be read; skipped");
                return null;
        }

        var parsed = TryParse(read.Text ?? "");
        if (parsed is null)
        {
            incomplete.Add(file.Label);
            log($"WT: {file.Label} could not be parsed as Windows Terminal settings; skipped");
        }

        return parsed;
    }

    // The PowerShell generator writes one profile per install, named "PowerShell 7",
    // "PowerShell 7 (x86)" and so on, and its guids are generated off those names.
    // Matching a guid against them therefore tells which install a profile is,
    // whatever it's called.
    private static string? PowerShell(Guid guid, string name, IWtFileProbe files, Action<string> log, HashSet<Guid> kept)
    {
        if (guid == PreferredPwsh || string.Equals(name, "PowerShell", StringComparison.OrdinalIgnoreCase))
        {
            // This profile means whichever PowerShell is there: pwsh.exe on
            // the PATH first, then the first known install that exists.
            if (files.OnPath("pwsh.exe"))
                return "pwsh.exe";

            var installed = KnownPwsh.FirstOrDefault(k => files.Exists(k.Path));
            if (installed.Path is not null)
                return Quote(installed.Path);

            log($"WT: profile '{name}' skipped: PowerShell not found");
            kept.Add(guid);
            return null;
        }

        var match = KnownPwsh.FirstOrDefault(k => guid == WtGuids.Legacy(k.Name) || guid == WtGuids.Generated(PwshSource, k.Name));
        if (match.Path is null)
            match = KnownPwsh.FirstOrDefault(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));

        if (match.Path is null)
        {
            log($"WT: profile '{name}' skipped: can't tell which PowerShell install it is");
            return null;
        }

        if (!files.Exists(match.Path))
        {
            log($"WT: profile '{name}' skipped: that PowerShell is not installed");
            kept.Add(guid);
            return null;
        }

        return Quote(match.Path);
    }

    // The 64-bit builds first, then the 32-bit; within each, stable releases
    // before previews, version 7 first.
    private static readonly IReadOnlyList<(string Name, string Path)> KnownPwsh = BuildKnownPwsh();

    private static List<(string Name, string Path)> BuildKnownPwsh()
    {
        var known = new List<(string Name, string Path)>();
        foreach (var x86 in new[] { false, true })
        {
            foreach (var preview in new[] { false, true })
            {
                foreach (var major in new[] { 7, 6, 8, 9, 10 })
                {
                    var token = preview ? $"{major}-preview" : $"{major}";
                    known.Add(($"PowerShell {token}" + (x86 ? " (x86)" : ""),
                               (x86 ? "%ProgramFiles(x86)%" : "%ProgramFiles%")
                               + $"\\PowerShell\\{token}\\pwsh.exe"));
                }
            }
        }

        return known;
    }

    private static string Quote(string path) => "\"" + path + "\"";

    // A Linux starting directory means nothing to Windows. On a wsl.exe command
    // it is handed to the distro as --cd; on anything else the command line is
    // left alone. Either way the Windows directory is cleared.
    private static (string CommandLine, string Directory) WindowsDirectory(string commandLine, string directory)
    {
        if (!IsLinuxDirectory(directory)) return (commandLine, directory);

        if (IsWslCommand(commandLine) && !commandLine.Contains("--cd", StringComparison.OrdinalIgnoreCase)
            && !directory.Contains('"'))
            commandLine = commandLine.TrimEnd() + " --cd \"" + directory + "\"";

        return (commandLine, "");
    }

    private static bool IsLinuxDirectory(string d) =>
        d.StartsWith('/') || d == "~" || d.StartsWith("~/", StringComparison.Ordinal)
        || d.StartsWith("\\\\wsl$\\", StringComparison.OrdinalIgnoreCase)
        || d.StartsWith("\\\\wsl.localhost\\", StringComparison.OrdinalIgnoreCase);

    private static bool IsWslCommand(string commandLine)
    {
        var c = commandLine.TrimStart();
        string exe;
        if (c.StartsWith('"'))
        {
            var end = c.IndexOf('"', 1);
            exe = end < 0 ? c[1..] : c[1..end];
        }
        else
        {
            var end = c.IndexOfAny(new[] { ' ', '\t' });
            exe = end < 0 ? c : c[..end];
        }

        var name = exe[(exe.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];

        return string.Equals(name, "wsl.exe", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, "wsl", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Is(string? source, string generator) =>
        string.Equals(source, generator, StringComparison.OrdinalIgnoreCase);

    private static bool TryGuid(string? text, out Guid guid)
    {
        guid = default;
        return text is not null && Guid.TryParse(text.Trim(), out guid) && guid != Guid.Empty;
    }

    private static Parsed? TryParse(string text)
    {
        JsonElement root;

        try
        {
            using var doc = JsonDocument.Parse(text, Options);
            root = doc.RootElement;

            if (root.ValueKind != JsonValueKind.Object) return null;

            var disabled = NoSources;

            if (root.TryGetProperty("disabledProfileSources", out var ds) && ds.ValueKind == JsonValueKind.Array)
            {
                disabled = new HashSet<string>(
                    ds.EnumerateArray().Where(s => s.ValueKind == JsonValueKind.String).Select(s => s.GetString()!),
                    StringComparer.OrdinalIgnoreCase);
            }

            Layer? defaults = null;
            var list = new List<Layer>();

            if (!root.TryGetProperty("profiles", out var profiles))
                return new Parsed(null, list, disabled, HasProfiles: false);

            switch (profiles.ValueKind)
            {
                case JsonValueKind.Object:
                    // The current form: defaults and a list.
                    if (profiles.TryGetProperty("defaults", out var d) && d.ValueKind == JsonValueKind.Object)
                        defaults = ToLayer(d);

                    if (!profiles.TryGetProperty("list", out var l))
                        return new Parsed(defaults, list, disabled);

                    if (l.ValueKind != JsonValueKind.Array) return null;

                    foreach (var e in l.EnumerateArray())
                        if (e.ValueKind == JsonValueKind.Object) list.Add(ToLayer(e));

                    break;

                case JsonValueKind.Array:
                    // The original form: the array is the profile list.
                    foreach (var e in profiles.EnumerateArray())
                        if (e.ValueKind == JsonValueKind.Object) list.Add(ToLayer(e));

                    break;

                default:
                    return null;
            }

            return new Parsed(defaults, list, disabled);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Layer ToLayer(JsonElement e) => new(
        Str(e, "guid"), Str(e, "updates"), Str(e, "name"), Str(e, "commandline"),
        Str(e, "startingDirectory"), Str(e, "source"), Bool(e, "hidden"), Bool(e, "elevate"));

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool? Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v)
            ? v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
            : null;

    // One profile as one file states it. For each field the first layer that
    // has it wins.
    private sealed record Layer(
        string? Guid,
        string? Updates,
        string? Name,
        string? CommandLine,
        string? StartingDirectory,
        string? Source,
        bool? Hidden,
        bool? Elevate);

    private sealed record Parsed(Layer? Defaults, List<Layer> List, HashSet<string> Disabled, bool HasProfiles = true);

    private sealed class Entry(Guid guid, Layer? own, Layer? fragment, Layer? defaults, HashSet<string> disabled)
    {
        public Guid Guid { get; } = guid;

        // The person's own word, which always settles it.
        public Layer? Own { get; } = own;

        // The program's own word: what the app or the PowerShell installer put
        // in a Windows Terminal\Fragments file. It supplies anything
        // settings.json left unsaid.
        public Layer? Fragment { get; set; } = fragment;

        public Layer? Defaults { get; } = defaults;

        // The profile sources settings.json disables.
        public HashSet<string> Disabled { get; } = disabled;

        public List<Layer> Updates { get; } = [];

        // This profile alone, without the defaults.
        public IEnumerable<Layer> Specific()
        {
            if (Own is not null) yield return Own;

            for (var i = Updates.Count - 1; i >= 0; i--) yield return Updates[i];

            if (Fragment is not null) yield return Fragment;
        }

        // This profile's own layers, then the defaults.
        public IEnumerable<Layer> All()
        {
            if (Defaults is not null) return Specific().Append(Defaults);
            return Specific();
        }
    }

    private sealed class Resolver
    {
        private readonly IWslDistros _wsl;
        private readonly IWtFileProbe _files;
        private readonly Action<string> _log;
        private readonly List<string> _incomplete;
        private readonly HashSet<Guid> _kept;

        public Resolver(IWslDistros wsl, IWtFileProbe files, Action<string> log, List<string> incomplete, HashSet<Guid> kept)
        {
            _wsl = wsl;
            _files = files;
            _log = log;
            _incomplete = incomplete;
            _kept = kept;
        }

        // Only when a profile has no command line of its own: Windows Terminal
        // builds these itself.
        public string? Generated(Guid guid, string? source, string name)
        {
            if (WtProfileReader.Is(source, WslSource)) return Wsl(guid, name);

            if (WtProfileReader.Is(source, PwshSource)) return WtProfileReader.PowerShell(guid, name, _files, _log, _kept);

            if (WtProfileReader.Is(source, SshSource))
            {
                _log($"WT: profile '{name}' skipped: generator not supported");
                return null;
            }

            if (WtProfileReader.Is(source, VsSource))
            {
                _log($"WT: profile '{name}' skipped: a Visual Studio profile without a command line (Windows Terminal builds it at run time)");
                return null;
            }

            if (source is not null)
            {
                _log($"WT: profile '{name}' ({source}) has no command line DirtyTS can work out; skipped");
                return null;
            }

            if (guid == WindowsPowerShell)
                return "%SystemRoot%\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";

            return guid == CommandPrompt ? "%SystemRoot%\\System32\\cmd.exe" : "cmd.exe";
        }

        // Read once for the whole file, however many WSL profiles it has.
        // null means the list couldn't be read, which says nothing about whether
        // a distro is installed, and the profile is kept rather than lost.
        private IReadOnlyList<string>? _distros;
        private bool _distrosRead;

        private string? Wsl(Guid guid, string name)
        {
            if (!_distrosRead)
            {
                _distrosRead = true;
                _distros = _wsl.Names();

                if (_distros is null)
                {
                    _incomplete.Add("WSL distro list");
                    _log("WT: the WSL distro list could not be read; WSL profiles skipped");
                }
            }

            if (_distros is null)
            {
                _kept.Add(guid);
                return null;
            }

            var distro = _distros.FirstOrDefault(d => guid == WtGuids.Legacy(d) || guid == WtGuids.Generated(WslSource, d))
                         ?? _distros.FirstOrDefault(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase));

            if (distro is null || distro.Contains('"'))
            {
                _log($"WT: profile '{name}' skipped: its WSL distro is not installed");
                if (distro is null) _kept.Add(guid);
                return null;
            }

            return $"wsl.exe -d \"{distro}\"";
        }
    }
}
