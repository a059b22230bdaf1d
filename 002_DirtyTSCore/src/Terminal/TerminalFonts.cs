/*
 * Resolves, steps and checks terminal font settings. Effective walks from a node up its ancestor
 * folders through TreeIndex.ParentOf, taking family and size separately from the first node that
 * sets each. It falls back to the caller's defaults, then to the constants here, and always clamps
 * the size. InheritHint turns that result into the font panel's label. The zoom helpers work in
 * whole, clamped points. TryParseSize accepts only blank text or in-range integers. ResolveFamily
 * picks an installed family through a check the caller supplies.
 */
using System.Globalization;
using DirtyTS.Core.Model;
using DirtyTS.Core.Tree;

namespace DirtyTS.Core.Terminal;

/// <summary>Terminal fonts in core: what a font resolves to, how a size steps, what sizes are
/// sane. Pure C# so it can be tested.</summary>
public static class TerminalFonts
{
    /// <summary>The default terminal font family.</summary>
    public const string DefaultFamily = "Cascadia Mono";
    /// <summary>
    /// Used when neither the tree nor the settings give a finite size.
    /// </summary>
    public const double DefaultSize = 11;
    /// <summary>
    /// Inclusive bounds shared by ClampSize and TryParseSize.
    /// </summary>
    public const double MinSize = 6, MaxSize = 48;

    public static double ClampSize(double size) => Math.Clamp(size, MinSize, MaxSize);

    /// <summary>What a node resolves to: the family and the size each from the nearest node up the
    /// tree that sets it, else the settings default, else the built-in default. Where each value
    /// comes from is part of the result.</summary>
    public static (string Family, double Size, string FamilySource, string SizeSource) Effective(
        TreeNode node, TreeIndex index, string? defaultFamily, double? defaultSize)
    {
        double? Size(double? m) => m is { } n && double.IsFinite(n) ? n : null;    // a NaN or infinity counts as unset
        string Quote(string name) => "\"" + name + "\"";

        string? family = null, familySource = null;
        double? size = null;
        string? sizeSource = null;
        // The loop stops once both values are found, or after Root, whose own Font counts like any
        // node's.
        for (TreeNode? n = node; n is not null && (family is null || size is null); n = index.ParentOf(n.Id))
        {
            // Example: a folder Ops setting only a family holds a connection setting only size 14.
            // The result takes the family from "Ops" and 14 from the connection's quoted name.
            if (family is null && Trimmed(n.Font?.Family) is { } f) (family, familySource) = (f, Quote(n.Name));
            if (size is null && Size(n.Font?.Size) is { } s) (size, sizeSource) = (s, Quote(n.Name));
        }
        if (family is null && Trimmed(defaultFamily) is { } df) (family, familySource) = (df, SettingsSource);
        if (size is null && Size(defaultSize) is { } ds) (size, sizeSource) = (ds, SettingsSource);
        // Only the size is clamped, so a node's 100 comes back as 48 while its source still names
        // that node.
        return (family ?? DefaultFamily, ClampSize(size ?? DefaultSize), familySource ?? BuiltInSource, sizeSource ?? BuiltInSource);
    }

    /// <summary>A size as whole points, in range; a non-finite size counts as the default.
    /// Rounding is <see cref="MidpointRounding.AwayFromZero"/>, so 10.5 becomes 11.</summary>
    public static short WholePoints(double size) =>
        (short)Math.Round(ClampSize(double.IsFinite(size) ? size : DefaultSize), MidpointRounding.AwayFromZero);

    /// <summary>Zoom stepping: the current size in whole points moved by the delta, clamped.</summary>
    public static short ZoomedPoints(double size, int delta) => WholePoints(WholePoints(size) + delta);

    /// <summary>The change in whole points from the current size to the zoomed size moved by a
    /// further number of steps, clamped to the size range. Zero means no change.</summary>
    public static int ZoomDelta(double size, int delta, int steps)
    {
        // Example: size 10.4, delta 2, steps 1 gives current 10 and zoomed 12; 12 + 1 = 13, so the
        // result is 3. Size 47, delta 0, steps 5 gives 52, clamped to 48, so the result is 1.
        var current = WholePoints(size);
        return (int)ClampSize(ZoomedPoints(size, delta) + steps) - current;
    }

    /// <summary>What the font panel shows inheriting: the inherited value and where it comes from,
    /// for whichever of family and size the node doesn't set itself.</summary>
    /// <param name="own">The node's own font, or null when it has none.</param>
    /// <param name="inherited">From <see cref="Effective"/>.</param>
    /// <returns>Null when the node sets both family and size.</returns>
    public static string? InheritHint(TerminalFont? own, (string Family, double Size, string FamilySource, string SizeSource) inherited)
    {
        // A blank family, or a missing or non-finite size, counts as inherited; these are the same
        // tests Effective applies.
        var familyInherited = string.IsNullOrWhiteSpace(own?.Family);
        var sizeInherited = own?.Size is not { } s || !double.IsFinite(s);
        // Invariant culture with up to two decimals, so 11 shows as "11" and 10.5 as "10.5".
        var size = inherited.Size.ToString("0.##", CultureInfo.InvariantCulture);
        // When both values come from the same place, the source is named once, as in "... 11 from
        // Settings".
        if (familyInherited && sizeInherited)
            return inherited.FamilySource == inherited.SizeSource
                ? $"(inherit: {inherited.Family} {size} from {inherited.FamilySource})"
                : $"(inherit: {inherited.Family} from {inherited.FamilySource}, {size} from {inherited.SizeSource})";
        if (familyInherited) return $"(inherit: {inherited.Family} from {inherited.FamilySource})";
        if (sizeInherited) return $"(inherit: {size} from {inherited.SizeSource})";
        return null;
    }

    /// <summary>The size field's text: blank means inherit, anything else must be a whole point in
    /// range. False leaves it to the caller to say why and keep the text in place, so a typo isn't
    /// silently read as input the user didn't make.</summary>
    public static bool TryParseSize(string? text, out double? size)
    {
        // Set before any return, so the out value is null for blank text (true) and for bad text
        // (false).
        size = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        // NumberStyles.None rejects signs, decimal points, thousands separators and inner spaces,
        // so "12.5", "+12" and "1 2" fail; outer spaces are trimmed first. Integers below 6 or
        // above 48, or too large for int, also fail.
        if (!int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < MinSize || n > MaxSize)
            return false;
        size = n;
        return true;
    }

    /// <summary>What a saved family resolves to where it's loaded: itself when installed, else the
    /// default family when installed, else the last-resort family. The flag says whether the
    /// family was swapped.</summary>
    public static (string Family, bool Substituted) ResolveFamily(string family, Func<string, bool> isInstalled) =>
        isInstalled(family) ? (family, false) : (isInstalled(DefaultFamily) ? DefaultFamily : LastResortFamily, true);

    /// <summary>The family used when neither the saved family nor the default is installed.</summary>
    public const string LastResortFamily = "Consolas";

    /// <summary>Source labels for values that came from the settings defaults or from the
    /// built-in defaults rather than from a node.</summary>
    public const string SettingsSource = "Settings", BuiltInSource = "the built-in default";

    /// <summary>
    /// Whitespace-only counts as unset; otherwise the family is returned trimmed.
    /// </summary>
    internal static string? Trimmed(string? f) => string.IsNullOrWhiteSpace(f) ? null : f.Trim();
}
