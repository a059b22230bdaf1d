/*
 * Checks that a node color is # followed by three or six hex digits, and returns it as upper-case
 * #RRGGBB.
 */
using System.Diagnostics.CodeAnalysis;

namespace DirtyTS.Core.Model;

/// <summary>Validation of the node <c>#rgb</c> and <c>#rrggbb</c> color values.</summary>
public static class ColorValue
{
    /// <summary>A valid color and its upper-case <c>#RRGGBB</c> form, or false when the value is unusable.</summary>
    public static bool TryParse(string? s, [NotNullWhen(true)] out string? normalized)
    {
        normalized = null;
        // Null, any other length or a missing # fails at once.
        if (s is not { Length: 4 or 7 } || s[0] != '#') return false;
        var hex = s.AsSpan(1);
        foreach (var c in hex)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }
        // Short forms double each digit, so "#a1f" becomes "#AA11FF".
        normalized = hex.Length == 3
            ? $"#{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}".ToUpperInvariant()
            : s.ToUpperInvariant();
        return true;
    }
}
