/*
 * Produces a one-line, length-capped preview of a command line. Runs of whitespace and control
 * characters collapse into single spaces, and anything over MaxLength is cut and ends with an
 * ellipsis.
 */
using System.Text;

namespace DirtyTS.Core.Local;

public static class LocalText
{
    // The longest short form, ellipsis included.
    public const int MaxLength = 60;

    /// <summary>The short version of a command line, whitespace and controls collapsed to one space.</summary>
    public static string Short(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return "";
        var sb = new StringBuilder(commandLine.Length);
        var space = false;
        foreach (var c in commandLine.Trim())
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c)) space = true;
            else { if (space) { sb.Append(' '); space = false; } sb.Append(c); }
        }
        // A 70-character result keeps its first 59 characters plus "…", 60 in all.
        if (sb.Length <= MaxLength) return sb.ToString();
        var cut = MaxLength - 1;
        // Stepping back one place keeps a surrogate pair from being split at the cut.
        if (char.IsHighSurrogate(sb[cut - 1])) cut--;
        return sb.ToString(0, cut) + "…";
    }
}
