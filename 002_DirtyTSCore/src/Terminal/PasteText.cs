/*
 * Turns clipboard text into terminal input in two steps. StripMarkers removes every
 * bracketed-paste start and end sequence until none remain. Prepare then turns CRLF and lone LF
 * into CR and wraps the body in markers only when bracketed paste is on. Empty input, and input
 * that strips to nothing, both give an empty string.
 */
namespace DirtyTS.Core.Terminal;

/// <summary>Prepares clipboard text for sending to a terminal: bracketed-paste markers inside the
/// text are stripped, newlines become carriage returns, and the result is wrapped in bracketed-paste
/// markers when the terminal asked for them.
/// Pure C# so `dotnet test` covers it without WinForms.</summary>
public static class PasteText
{
    public const string BracketStart = "\x1b[200~";
    public const string BracketEnd = "\x1b[201~";

    /// <summary>The text to hand a terminal as a paste, stripped of its bracketed markers and with
    /// newlines made returns.</summary>
    public static string Prepare(string? text, bool bracketed)
    {
        // A paste of nothing sends nothing, not even the markers.
        if (string.IsNullOrEmpty(text)) return "";
        // CRLF is replaced before LF so a Windows line break becomes one CR, not two: "a\r\nb\nc"
        // becomes "a\rb\rc".
        var body = StripMarkers(text).Replace("\r\n", "\r").Replace('\n', '\r');
        // Text made only of markers strips to nothing: an empty paste, marker pair or not.
        if (body.Length == 0) return "";
        return bracketed ? BracketStart + body + BracketEnd : body;
    }

    /// <summary>Removes every copy of <see cref="BracketStart"/> and <see cref="BracketEnd"/>, not
    /// just the first, so pasted text can't end the bracketed paste early. Loops because deleting a
    /// marker can splice a new one together from the text around it.</summary>
    public static string StripMarkers(string text)
    {
        var s = text;
        while (true)
        {
            // Each pass removes end markers and then start markers; the loop repeats until a pass
            // changes nothing.
            var stripped = s.Replace(BracketEnd, "", StringComparison.Ordinal)
                            .Replace(BracketStart, "", StringComparison.Ordinal);
            // Comparing lengths is enough, because Replace here only removes text: an equal length
            // means no marker was found.
            if (stripped.Length == s.Length) return stripped;
            s = stripped;
        }
    }
}
