/*
 * The terminal font choice of the connection and folder dialogs: a family list ("(inherit)" and
 * the installed fixed-pitch families) and a size box, blank to inherit, with a line below saying
 * what an inherited value resolves to. The family list fills from the font catalog once it has
 * loaded, keeping the selection.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DirtyTS.Core.Model;
using DirtyTS.Core.Terminal;
using DirtyTS.Sessions;

namespace DirtyTS.Views;

/// <summary>Picks a node's terminal font: family and size, each of which may be left to inherit.</summary>
public partial class TerminalFontPicker : UserControl
{
    /// <summary>What the node would inherit, from <see cref="TerminalFonts.Effective"/>; null until set.</summary>
    private (string Family, double Size, string FamilySource, string SizeSource)? _inherited;
    /// <summary>The node's own font for the hint; null reads it from the boxes.</summary>
    private TerminalFont? _own;

    public TerminalFontPicker()
    {
        InitializeComponent();
        FillFonts(null, MonospaceFonts.TryGetLoaded(out var catalog) ? catalog.Monospace : []);
        FillFontsWhenLoaded();
    }

    /// <summary>Shows a node's own font; a null family or size shows as inherited.</summary>
    public void SetFont(string? family, double? size)
    {
        FillFonts(family, MonospaceFonts.TryGetLoaded(out var catalog) ? catalog.Monospace : []);
        SizeBox.Text = size is { } s && double.IsFinite(s)
            ? TerminalFonts.WholePoints(s).ToString(CultureInfo.InvariantCulture) : "";
        UpdateHint();
    }

    /// <summary>Sets what the node inherits, for the hint under the boxes.</summary>
    /// <param name="own">The node's own font; null takes it from what the boxes hold.</param>
    public void SetInherited((string Family, double Size, string FamilySource, string SizeSource) inherited, TerminalFont? own)
    {
        _inherited = inherited;
        _own = own;
        UpdateHint();
    }

    /// <summary>The chosen font, or null when both family and size inherit. False when the size
    /// isn't valid; <paramref name="error"/> then says why.</summary>
    public bool TryGetFont(out TerminalFont? font, [NotNullWhen(false)] out string? error)
    {
        font = null;
        error = null;
        if (!TerminalFonts.TryParseSize(SizeBox.Text, out var size))
        {
            error = "Font size must be a whole number from 6 to 48, or blank to inherit.";
            return false;
        }
        var family = (FamilyBox.SelectedItem as FontChoice)?.Family;
        if (family is not null || size is not null)
            font = new TerminalFont { Family = family, Size = size };
        return true;
    }

    /// <summary>Puts the focus in the size box with its text selected.</summary>
    public void FocusSize()
    {
        SizeBox.Focus();
        SizeBox.SelectAll();
    }

    private void FillFonts(string? family, IReadOnlyList<string> fonts)
    {
        var choices = new List<FontChoice> { new(null, "(inherit)") };
        // A family not in the catalog is still the node's font, so it is listed as well; the
        // match ignores case.
        var listed = family is null ? null : fonts.FirstOrDefault(f => string.Equals(f, family, StringComparison.OrdinalIgnoreCase));
        if (family is not null && listed is null)
            choices.Add(new FontChoice(family, family));
        choices.AddRange(fonts.Select(f => new FontChoice(f, f)));
        FamilyBox.ItemsSource = choices;
        FamilyBox.SelectedItem = choices.First(c => c.Family == (listed ?? family));
    }

    private async void FillFontsWhenLoaded()
    {
        if (MonospaceFonts.TryGetLoaded(out _)) return;
        MonospaceFonts.Catalog catalog;
        // If loading fails, the short list stays.
        try { catalog = await MonospaceFonts.LoadAsync(); }
        catch (Exception) { return; }
        FillFonts((FamilyBox.SelectedItem as FontChoice)?.Family, catalog.Monospace);
    }

    private void UpdateHint()
    {
        string? hint = null;
        if (_inherited is { } inherited)
        {
            var own = _own;
            if (own is null && TryGetFont(out var typed, out _)) own = typed;
            hint = TerminalFonts.InheritHint(own, inherited);
        }
        HintText.Text = hint ?? "";
        HintText.Visibility = hint is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void FamilyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HintText != null) UpdateHint();
    }

    private void SizeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (HintText != null) UpdateHint();
    }

    /// <summary>A family list entry; a null Family is "(inherit)".</summary>
    private sealed record FontChoice(string? Family, string Display);
}
