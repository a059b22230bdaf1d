/*
 * Applies the launch rules for a local terminal node. CommandLine flattens the stored line and
 * falls back to the %ComSpec% shell. Through QuoteProgramPath and IsExistingProgram, it quotes an
 * unquoted program path that holds spaces by probing for existing files. StartingDirectory always
 * ends at an existing directory or the user profile. The other members format exit text and
 * notices and recognise the Enter press that restarts the console; environment expansion and file
 * checks come in as delegates.
 */
namespace DirtyTS.Core.Local;

/// <summary>The launch-time rules behind a local terminal node.</summary>
public static class LocalLaunch
{
    /// <summary>Launched when a node has no command and %ComSpec% does not expand.</summary>
    const string Fallback = "cmd.exe";

    /// <summary>The line shown when the console ends.</summary>
    public const string ConsoleEndedNotice = "[the console ended]";

    /// <summary>
    /// The command line a node launches with. Line breaks become spaces before anything else,
    /// so the line stays one line.
    /// </summary>
    /// <remarks>
    /// An empty line falls back to %ComSpec%, or to cmd.exe when that does not expand. Otherwise
    /// the line is expanded and its program path quoted when it holds spaces.
    /// </remarks>
    public static string CommandLine(string raw, Func<string, string> expand, Func<string, bool> fileExists)
    {
        var line = (raw ?? "")
            .Replace('\r', ' ').Replace('\n', ' ')
            .Trim();
        // Breaks are replaced before trimming, so a line made only of line breaks also falls back.
        if (line.Length == 0)
        {
            var shell = expand("%ComSpec%").Trim();
            // An expansion that is empty or still holds a % sign counts as not expanded.
            return shell.Length != 0 && !shell.Contains('%') ? shell : Fallback;
        }
        return QuoteProgramPath(expand(line).Trim(), fileExists);
    }

    /// <summary>
    /// Quotes the longest leading part of the line that holds a space and names an existing
    /// program, so an unquoted path with spaces launches as one program. A line that already
    /// starts with a quote is used as written.
    /// </summary>
    static string QuoteProgramPath(string line, Func<string, bool> fileExists)
    {
        if (line.StartsWith('"')) return line;
        var quoteAt = -1;
        // Each pass tests the prefix that ends just before the next space after split, so only
        // prefixes that hold a space are probed. For "C:\Program Files\App\app.exe -x" the heads
        // tested are "C:\Program Files\App\app.exe" and then the whole line. A match on the first
        // head gives "\"C:\Program Files\App\app.exe\" -x".
        for (var split = line.IndexOf(' '); split >= 0; split = line.IndexOf(' ', split + 1))
        {
            var end = line.IndexOf(' ', split + 1);
            var head = end < 0 ? line : line[..end];
            // Two adjacent spaces give a head that ends in a space, and that head is skipped.
            if (head.EndsWith(' ')) continue;
            // Later matches overwrite earlier ones, so the longest existing program wins.
            if (IsExistingProgram(head, fileExists)) quoteAt = head.Length;
            if (end < 0) break;
        }
        return quoteAt < 0 ? line : $"\"{line[..quoteAt]}\"{line[quoteAt..]}";
    }

    /// <summary>Whether a full path names an existing file, trying .exe when it has no extension; a path that cannot be parsed names none.</summary>
    static bool IsExistingProgram(string path, Func<string, bool> fileExists)
    {
        try
        {
            // Relative names never match, so a line such as "notepad my file.txt" stays unquoted.
            if (!Path.IsPathFullyQualified(path)) return false;
            return fileExists(path)
                || (!Path.HasExtension(path) && fileExists(path + ".exe"));
        }
        catch (Exception) { return false; }
    }

    /// <summary>The working directory a node launches with, when it has one.</summary>
    /// <remarks>
    /// Surrounding quotes are stripped, ~ stands for the user profile and variables are expanded.
    /// A relative path is resolved against the user profile; a path rooted on the current drive,
    /// a path that cannot be parsed or one that names no existing directory gives the user profile.
    /// </remarks>
    public static string StartingDirectory(
        string raw, Func<string, string> expand, string userProfile, Func<string, bool> directoryExists)
    {
        var path = (raw ?? "").Trim();
        if (path.Length >= 2 && path[0] == '"' && path[^1] == '"')
            path = path[1..^1].Trim();
        // A bare ~ is the profile itself, while ~\ and ~/ are joined onto the profile below.
        if (path.Length == 0 || path == "~") return userProfile;
        if (path.StartsWith(@"~\", StringComparison.Ordinal) || path.StartsWith("~/", StringComparison.Ordinal))
            path = Path.Combine(userProfile, path[2..]);
        path = expand(path).Trim();
        if (path.Length == 0) return userProfile;
        try
        {
            if (!Path.IsPathFullyQualified(path))
            {
                // "\Temp" is rooted but not fully qualified, so it gives the profile.
                if (Path.IsPathRooted(path)) return userProfile;
                path = Path.Combine(userProfile, path);
            }
            // GetFullPath normalises . and .. segments before the existence check.
            path = Path.GetFullPath(path);
            return directoryExists(path) ? path : userProfile;
        }
        catch (Exception) { return userProfile; }
    }

    /// <summary>A short description of an exit code; large codes are shown in hex.</summary>
    public static string ExitText(uint code) =>
        code > ushort.MaxValue ? $"Exited (code 0x{code:X8})" : $"Exited (code {code})";

    /// <summary>The line written to the terminal when the process exits.</summary>
    public static string ExitNotice(uint code) => $"[process exited with code {code} (0x{code:X8})]";

    /// <summary>
    /// Resets the terminal's attributes, turns off win32 input mode and focus reporting, and
    /// shows the line with the restart prompt.
    /// </summary>
    public static string TerminalNotice(string line) =>
        "\u001B[0m\u001B[?9001l\u001B[?1004l\r\n" + line + "\r\nPress Enter to restart.\r\n";

    /// <summary>
    /// Whether the input is an Enter press: a bare carriage return, or win32 input mode sequences
    /// (ESC [ Vk;Sc;Uc;Kd;Cs;Rc _) that are all for the Enter key, at least one of them a key down.
    /// </summary>
    public static bool IsRestartKey(ReadOnlySpan<byte> input)
    {
        // A lone carriage return is an Enter press in plain input mode.
        if (input.Length == 1 && input[0] == '\r') return true;
        var pressed = false;
        // The fields map to Vk, Sc, Uc, Kd, Cs and Rc, in that order. Absent fields stay 0 because
        // the span is cleared for each sequence.
        Span<int> fields = stackalloc int[6];
        while (!input.IsEmpty)
        {
            // Every chunk must be a whole ESC [ ... _ sequence, and any other byte means the input
            // is not a restart. Empty input skips the loop and returns false.
            if (input.Length < 3 || input[0] != 0x1B || input[1] != '[') return false;
            var end = input.IndexOf((byte)'_');
            if (end < 0) return false;
            fields.Clear();
            var field = 0;
            // Digits accumulate per field and are capped at 1,000,000, so long digit runs cannot
            // overflow.
            foreach (var b in input[2..end])
            {
                if (b == ';')
                {
                    if (++field >= fields.Length) return false;
                }
                else if (b >= '0' && b <= '9')
                    fields[field] = Math.Min(fields[field] * 10 + (b - '0'), 1_000_000);
                else
                    return false;
            }
            // Vk 0x0D is Enter. "\x1B[13;28;13;1;0;1_" has Kd 1 and counts as a press, and a
            // following Enter key-up keeps the result true.
            if (fields[0] != 0x0D) return false;
            if (fields[3] == 1) pressed = true;
            input = input[(end + 1)..];
        }
        return pressed;
    }
}
