/*
 * Builds the command line that starts the PowerShell export script, and turns the script's exit
 * code and stdout into a RoyalExportResult. BuildArguments passes each path through Quote, which
 * refuses empty paths and paths containing a quote. ParseResult scans stdout for the hand-off
 * marker line that names the exported file. Neither method keeps any state, so they can be called
 * in any order.
 */
namespace DirtyTS.Core.Import;

/// <summary>
/// Pure building blocks for running the PowerShell exporter and reading back
/// what it did: the command line that starts it, and the meaning of its exit
/// code and stdout.
/// </summary>
public static class RoyalExportRunner
{
    /// <summary>
    /// ParseResult matches this marker without its trailing space, because lines are trimmed first
    /// and a bare marker would otherwise not match.
    /// </summary>
    public const string HandOffPrefix = "HANDOFF: ";

    /// <summary>
    /// A quoted flag list for the exporter, with the command option written out
    /// rather than left to .NET's own rules for quoting the arguments before a
    /// child process. This one is ordinary enough to do by hand: everything
    /// variable is quoted as it's built, and a path with a quote character in it
    /// is refused rather than escaped, because nothing right should contain one.
    /// The password is missing from this line on purpose - it goes in on stdin,
    /// and never shows up on a command line anywhere.
    /// </summary>
    public static string BuildArguments(string scriptPath, string rtszPath, string outDir)
        => $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File {Quote(scriptPath, nameof(scriptPath))} "
         + $"-Path {Quote(rtszPath, nameof(rtszPath))} -PasswordFromStdin -OutDir {Quote(outDir, nameof(outDir))}";

    static string Quote(string path, string paramName)
    {
        ArgumentException.ThrowIfNullOrEmpty(path, paramName);
        if (path.Contains('"'))
            throw new ArgumentException("A path can't contain a double quote.", paramName);
        // A trailing backslash right before the closing quote would be read back as an escape for the
        // quote itself, so it goes in doubled.
        string body = path.EndsWith('\\') ? path + "\\" : path;
        // Example: C:\out\ goes in as "C:\out\\", so the closing quote stays a real quote.
        return "\"" + body + "\"";
    }

    /// <summary>
    /// Turns the process's exit code and its stdout into a result. An exit code
    /// of 0 with no hand-off path - the marker line wasn't there, or was blank -
    /// is reported as <see cref="RoyalExportOutcome.Failed"/> rather than as if it
    /// had worked: there'd be no file to read from.
    /// </summary>
    public static RoyalExportResult ParseResult(int exitCode, string stdout)
    {
        switch (exitCode)
        {
            case 0:
                string? path = null;
                // Null stdout counts as empty, and every line is checked. The last marker line
                // wins, so a later blank marker clears an earlier path.
                foreach (string raw in (stdout ?? "").Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.StartsWith(HandOffPrefix[..^1], StringComparison.Ordinal))
                    {
                        // Example: "HANDOFF: C:\out\x.json" yields C:\out\x.json, while a bare
                        // "HANDOFF:" yields an empty value and so no path.
                        string value = line[(HandOffPrefix.Length - 1)..].Trim();
                        path = value.Length > 0 ? value : null;
                    }
                }
                return path is null
                    ? new RoyalExportResult(RoyalExportOutcome.Failed, null, exitCode)
                    : new RoyalExportResult(RoyalExportOutcome.Ok, path, exitCode);
            // Exit codes 2 and 3 each get their own outcome, and any other nonzero code is a plain
            // failure.
            case 2:
                return new RoyalExportResult(RoyalExportOutcome.ModuleMissing, null, exitCode);
            case 3:
                return new RoyalExportResult(RoyalExportOutcome.OpenFailed, null, exitCode);
            default:
                return new RoyalExportResult(RoyalExportOutcome.Failed, null, exitCode);
        }
    }
}
