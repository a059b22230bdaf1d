/*
 * Decides whether to show the post-update banner by comparing the running version with the last
 * version seen, and builds the banner's text. Decide returns the current version alongside the
 * flag in every case.
 */
using System.Diagnostics.CodeAnalysis;

namespace DirtyTS.Core.Updates;

public static class UpdateBanner
{
    public const string LinkText = "What's new";

    public static (bool, string) Decide(string current, string? lastSeen)
    {
        // With no recorded version, as on a first run or when the value is blank, no banner is
        // shown.
        if (string.IsNullOrWhiteSpace(lastSeen)) return (false, current);

        if (string.Equals(lastSeen.Trim(), current, StringComparison.OrdinalIgnoreCase))
            return (false, current);

        // Only an upgrade gives true. E.g. lastSeen "1.2.0-beta1" with current "1.2.0" gives true,
        // while lastSeen "1.3" with current "1.2" gives false.
        return (IsOlder(lastSeen.Trim(), current), current);
    }

    public static string Text(string version) => "DirtyTS was updated to " + version + " — " + LinkText;

    public static string NotesUrl => "https://updates.example/dirtyts/releases/";

    private static Boolean IsOlder(string a, string b)
    {
        // Strict inequality, no fallback comparison: a garbled version string must never produce a banner, and
        // the prerelease rule only applies when both versions parse.
        return TryParse(a, out var va, out var preA) && TryParse(b, out var vb, out var preB) &&
               (va.CompareTo(vb) < 0 || va.CompareTo(vb) == 0 && preA && !preB);
    }

    private static Boolean TryParse(string s, [NotNullWhen(true)] out Version? v, out Boolean prerelease)
    {
        // E.g. "1.2.0-beta1+abc" becomes "1.2.0" with prerelease true. The metadata is cut first
        // so that a '-' inside it isn't read as a prerelease marker.
        int plus = s.IndexOf('+');                                      // build metadata after '+' is ignored
        if (plus >= 0) s = s[..plus];
        int dash = s.IndexOf('-');
        prerelease = false;                                             // labeled by presence: 1.2.0-beta1 < 1.2.0
        if (dash >= 0) { prerelease = true; s = s[..dash]; }
        if (Version.TryParse(s, out var parsed))
        {
            // Version treats an undefined component (-1) as lower than 0, so without this "1.2"
            // would compare older than "1.2.0".
            v = new Version(parsed.Major, parsed.Minor, int.Max(parsed.Build, 0), int.Max(parsed.Revision, 0));  // missing build/revision are 0
            return true;
        }

        v = new Version();
        return false;
    }
}
