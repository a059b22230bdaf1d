/*
 * Builds one bulk edit for a list of connections. MultiEditState.From records, for each field, the
 * value all connections share or that it is mixed. The Reset methods load those values into the
 * controls inside Set, so the loads are not counted as edits, and control events call Touched to
 * flag a field as changed. Each counted edit runs Refresh, which updates the notes, row markers
 * and placeholders, then calls Collect with TypedPlaceholder to validate, summarize and enable OK.
 * Ok_Click collects again with the real password, asks before stored passwords are removed, and
 * publishes Changes before closing with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DirtyTS.Core.Model;
using DirtyTS.Core.Terminal;
using DirtyTS.Core.Tree;
using DirtyTS.Sessions;
using DirtyTS.ViewModels;
using DirtyTS.Views.Controls;

namespace DirtyTS.Views;

/// <summary>
/// Edits several connections at once. Every field starts with the value the connections
/// share, or blank when they differ; only the fields the user touches are applied, and
/// reset drops the edit.
/// </summary>
public partial class MultiEditDialog : Window
{
    // Stands in for the typed password while the form is previewed, so the real one is
    // only read when OK is pressed.
    private const string TypedPlaceholder = "•";

    /// <summary>
    /// Supplies the saved credentials for the Saved list and the vault used by the summary and by
    /// the password-removal count.
    /// </summary>
    private readonly ConnectionTreeViewModel _vm;
    private readonly IReadOnlyList<Connection> _connections;
    /// <summary>
    /// Computed once from the connections and never updated, so every reset returns to the values
    /// the dialog opened with.
    /// </summary>
    private readonly MultiEditState _state;

    /// <summary>
    /// Only SSH and RDP are offered. If the shared type is anything else, ResetType finds no entry
    /// and leaves the box empty.
    /// </summary>
    private readonly List<TypeChoice> _types = new()
    {
        new TypeChoice(ConnectionType.Ssh, "SSH"),
        new TypeChoice(ConnectionType.Rdp, "RDP"),
    };

    /// <summary>
    /// Entry 0 is always "(none)" with a null Id, so choosing it is a valid Saved change rather
    /// than a missing selection.
    /// </summary>
    private readonly List<CredentialChoice> _credentials = new();

    // While the form is filled in from code, changes do not count as touches.
    private bool _setting;

    /// <summary>
    /// One flag per row. Touched sets it, the matching Reset clears it, and Collect reads only the
    /// fields whose flag is set.
    /// </summary>
    private bool _colorChanged;
    private bool _typeChanged;
    private bool _portChanged;
    private bool _credentialChanged;
    private bool _fontFamilyChanged;
    private bool _fontSizeChanged;

    // Whether the username box was blank at the last counted edit. Once the credential is
    // marked changed, only a switch between blank and non-blank is treated as a new edit.
    private bool _userBlank = true;

    // Only the length of the typed password is tracked; the box is cleared on close.
    private int _passwordLength;

    private bool PasswordTyped => _passwordLength > 0;

    /// <summary>
    /// Stays empty unless OK is accepted. The caller reads it after the dialog returns.
    /// </summary>
    public MultiEditChanges Changes { get; private set; } = new();

    public MultiEditDialog(ConnectionTreeViewModel vm, IReadOnlyList<Connection> connections)
    {
        // Must run first, because every line below uses the named controls.
        InitializeComponent();
        _vm = vm;
        _connections = connections;
        _state = MultiEditState.From(connections);

        Title = $"Edit {connections.Count} connections";
        TypeBox.ItemsSource = _types;

        _credentials.Add(new CredentialChoice(null, "(none)"));
        _credentials.AddRange(vm.Document.Credentials.Select(c =>
            new CredentialChoice(c.Id, c.Name + " (" + c.Username + ")")));
        SavedBox.ItemsSource = _credentials;

        if (_state.NonNetworkCount > 0)
        {
            // Distinct counts a connection that appears twice in the list only once when choosing
            // the kind words.
            var distinct = connections.Distinct().ToList();
            var hasSerial = distinct.Any(c => c.Type == ConnectionType.Serial);
            var hasLocal = distinct.Any(c => c.Type == ConnectionType.Local);
            // If both serial and local connections are present, this gives "serial and local". If
            // only local ones are present, it gives "local". Every other case gives "serial".
            var kinds = hasSerial && hasLocal ? "serial and local" : hasLocal ? "local" : "serial";
            // Example: 5 connections, 2 of them serial, gives all = false and the plural note "2
            // serial connections keep their type, port and credential…".
            var all = _state.NonNetworkCount == _state.Count;
            NonNetworkNote.Text = all
                ? $"These are {kinds} connections: only Color and Font apply to them."
                : _state.NonNetworkCount == 1
                    ? $"1 {kinds} connection keeps its type, port and credential (only Color and Font apply to it)."
                    : $"{_state.NonNetworkCount} {kinds} connections keep their type, port and credential (only Color and Font apply to them).";
            NonNetworkNote.Visibility = Visibility.Visible;

            // When every connection is serial or local, the type, port and credential rows cannot
            // be edited at all.
            if (all) TypeRow.IsEnabled = PortRow.IsEnabled = CredentialRow.IsEnabled = false;
        }

        // Every picker change counts as a touch, except changes made while _setting is true, such
        // as during ResetColor.
        ColorPicker.Changed += () => Touched(ref _colorChanged);
        PasswordBox.PasswordChanged += PasswordBox_PasswordChanged;
        // The handler is detached and _setting is raised before the box is cleared, so clearing
        // the password is never counted as an edit.
        Closed += (_, _) =>
        {
            PasswordBox.PasswordChanged -= PasswordBox_PasswordChanged;
            _setting = true;
            PasswordBox.Clear();
        };

        // Start with focus on the first control of the form.
        Loaded += (_, _) => MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First));

        // The resets run inside Set and so call no Refresh themselves. The single Refresh at the
        // end draws the first state.
        ResetColor();
        ResetType();
        ResetPort();
        ResetCredential();
        ResetFontFamily();
        ResetFontSize();
        FillFontsWhenLoaded();
        Refresh();
    }

    // ---- reset: every field goes back to unchanged ---------------------------------------

    private void ResetColor() => Set(() =>
    {
        // Mixed colours show no colour. Otherwise the shared colour is shown.
        if (_state.Color.IsMixed) ColorPicker.SetNone();
        else ColorPicker.SetColor(_state.Color.Common);
        _colorChanged = false;
    });

    private void ResetType() => Set(() =>
    {
        // A type is selected only when it is not mixed and the shared value is not null. Otherwise
        // the box starts with no selection.
        var type = _state.Type is { IsMixed: false, Common: { } common } ? common : (ConnectionType?)null;
        TypeBox.SelectedItem = type is null ? null : _types.FirstOrDefault(c => c.Value == type);
        _typeChanged = false;
    });

    private void ResetPort() => Set(() =>
    {
        // A blank box means either mixed ports or a shared default port. Refresh tells these two
        // apart with the placeholder text.
        PortBox.Text = _state.Port is { IsMixed: false, Common: { } common } ? common.ToString() : "";
        _portChanged = false;
    });

    private void ResetCredential() => Set(() =>
    {
        // All three radios are cleared first, so a mixed credential leaves none checked and no
        // panel visible.
        FromFolderRadio.IsChecked = SavedRadio.IsChecked = OwnRadio.IsChecked = false;
        SavedBox.SelectedIndex = -1;
        UserBox.Text = "";
        PasswordBox.Clear();
        ClearPasswordsBox.IsChecked = false;

        // Null here covers both a mixed credential and one with no shared value. In both cases
        // every radio stays unchecked.
        switch (_state.Credential is { IsMixed: false } c ? c.Common : null)
        {
            case null:
                break;

            case CredentialSetting.FromFolder:
                FromFolderRadio.IsChecked = true;
                break;

            case CredentialSetting.Saved saved:
                SavedRadio.IsChecked = true;
                // If the saved Id is not in the list, nothing is selected. Collect then reports an
                // error once the credential is touched.
                SavedBox.SelectedItem = _credentials.FirstOrDefault(c => c.Id == saved.Id);
                break;

            case CredentialSetting.Own own:
                OwnRadio.IsChecked = true;
                UserBox.Text = own.Username;
                break;
        }

        _credentialChanged = false;
        // The password length is reset to zero and the blank baseline is taken from the restored
        // username, so the next keystroke is judged against this state.
        _passwordLength = 0;
        _userBlank = UserBox.Text.Trim().Length == 0;
        UserPlaceholder.Text = _state.Credential.IsMixed ? "(mixed)" : "";
        ShowCredentialMode();
    });

    private void ResetFontFamily() => Set(() =>
    {
        // The empty Display is never shown. FillFonts uses only Family to build the list and
        // choose the selected entry.
        var common = _state.FontFamily.IsMixed ? null : new FontChoice(_state.FontFamily.Common, "");
        // If the font catalog has not loaded yet, the list holds only "(inherit)" and the shared
        // font. FillFontsWhenLoaded refills it later.
        FillFonts(common, MonospaceFonts.TryGetLoaded(out var catalog) ? catalog.Monospace : []);
        _fontFamilyChanged = false;
    });

    private void ResetFontSize() => Set(() =>
    {
        FontSizeBox.Text = _state.FontSize is { IsMixed: false, Common: { } common }
            ? TerminalFonts.WholePoints(common).ToString(CultureInfo.InvariantCulture) : "";
        _fontSizeChanged = false;
    });

    private void FillFonts(FontChoice? select, IReadOnlyList<string> fonts)
    {
        var choices = new List<FontChoice> { new(null, "(inherit)") };

        // A font that is not in the list is still the connections' font, so it is listed
        // as well.
        var family = select?.Family;
        // The match ignores case. Example: a shared "consolas" with "Consolas" in the catalog adds
        // no extra entry and selects "Consolas".
        var listed = family is null ? null : fonts.FirstOrDefault(f =>
            string.Equals(f, family, StringComparison.OrdinalIgnoreCase));

        if (family is not null && listed is null)
            choices.Add(new FontChoice(family, family));

        choices.AddRange(fonts.Select(f => new FontChoice(f, f)));

        FontFamilyBox.ItemsSource = choices;
        // A null select, meaning mixed, leaves no selection. A select whose Family is null matches
        // and selects "(inherit)".
        FontFamilyBox.SelectedItem = select is null
            ? null
            : choices.First(c => c.Family == (listed ?? family));
    }

    private async void FillFontsWhenLoaded()
    {
        // If the catalog was already loaded, ResetFontFamily has already used it.
        if (MonospaceFonts.TryGetLoaded(out _)) return;

        MonospaceFonts.Catalog catalog;
        // If loading fails, the short list built by ResetFontFamily stays in place.
        try { catalog = await MonospaceFonts.LoadAsync(); }
        catch (Exception) { return; }

        // The current selection is passed back in, so an entry the user has already picked
        // survives the refill. Running inside Set keeps the refill from counting as a touch.
        Set(() => FillFonts(FontFamilyBox.SelectedItem as FontChoice, catalog.Monospace));
    }

    private void Set(Action set)
    {
        // The finally block lowers the flag even if the action throws, so later edits are still
        // counted.
        _setting = true;
        try { set(); }
        finally { _setting = false; }
    }

    // ---- reset buttons ----------------------------------------------------------------------

    private void ColorReset_Click(object sender, RoutedEventArgs e)
    {
        // The reset runs inside Set and therefore calls no Refresh, so the button handler
        // refreshes itself.
        ResetColor();
        Refresh();
    }

    private void TypeReset_Click(object sender, RoutedEventArgs e)
    {
        ResetType();
        Refresh();
    }

    private void PortReset_Click(object sender, RoutedEventArgs e)
    {
        ResetPort();
        Refresh();
    }

    private void CredentialReset_Click(object sender, RoutedEventArgs e)
    {
        ResetCredential();
        Refresh();
    }

    private void FontFamilyReset_Click(object sender, RoutedEventArgs e)
    {
        ResetFontFamily();
        Refresh();
    }

    private void FontSizeReset_Click(object sender, RoutedEventArgs e)
    {
        ResetFontSize();
        Refresh();
    }

    // ---- touched events ------------------------------------------------------------------------

    private void Touched(ref bool changed)
    {
        // Changes made by code inside Set are ignored here.
        if (_setting) return;
        changed = true;
        Refresh();
    }

    private void TypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => Touched(ref _typeChanged);
    private void PortBox_TextChanged(object sender, TextChangedEventArgs e) => Touched(ref _portChanged);
    private void FontFamilyBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => Touched(ref _fontFamilyChanged);
    private void FontSizeBox_TextChanged(object sender, TextChangedEventArgs e) => Touched(ref _fontSizeChanged);
    /// <summary>
    /// The panels follow the checked radio even during a reset. The touch itself is ignored while
    /// _setting is true.
    /// </summary>
    private void CredMode_Checked(object sender, RoutedEventArgs e) { ShowCredentialMode(); Touched(ref _credentialChanged); }
    private void SavedBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => Touched(ref _credentialChanged);

    private void UserBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder is updated before the _setting check, so it also follows text that
        // ResetCredential sets.
        UserPlaceholder.Visibility = UserBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_setting) return;

        // Once the credential is marked changed, only a switch between blank and
        // non-blank needs another refresh.
        var blank = UserBox.Text.Trim().Length == 0;
        // Example: after typing "a", the credential is already changed and the box is non-blank,
        // so typing "ab" returns here without a Refresh.
        if (_credentialChanged && blank == _userBlank) return;
        _userBlank = blank;
        Touched(ref _credentialChanged);
    }

    private void PasswordBox_PasswordChanged(object sender, EventArgs e)
    {
        if (_setting) return;

        var length = PasswordBox.Password.Length;
        // Only the length is compared, so an edit that keeps the same length is not counted.
        if (length == _passwordLength) return;

        var wasTyped = PasswordTyped;
        _passwordLength = length;

        // Only the first edit, or a switch between typed and blank, needs a refresh.
        if (wasTyped != PasswordTyped || !_credentialChanged)
        {
            _credentialChanged = true;
            Refresh();
        }
    }

    private void ClearPasswordsBox_Click(object sender, RoutedEventArgs e)
    {
        if (_setting) return;
        // This handler runs on Click, so both checking and unchecking the box count as a touch.
        _credentialChanged = true;
        Refresh();
    }

    private void ShowCredentialMode()
    {
        // IsChecked is a nullable bool, so only a true value shows a panel.
        SavedBox.Visibility = SavedRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        OwnPanel.Visibility = OwnRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- refresh: the part that decides what is about to be applied ------------------------

    private void Refresh()
    {
        // This runs first because it may reset both font rows. The flags read below must already
        // reflect that reset.
        ShowRdpNote();
        ShowRow(ColorLabel, ColorMixed, ColorTag, ColorReset, _colorChanged, _state.Color.IsMixed);
        ShowRow(TypeLabel, TypeMixed, TypeTag, TypeReset, _typeChanged, _state.Type.IsMixed);
        ShowRow(PortLabel, PortMixed, PortTag, PortReset, _portChanged, _state.Port.IsMixed);
        ShowRow(CredentialLabel, CredentialMixed, CredentialTag, CredentialReset, _credentialChanged, _state.Credential.IsMixed);
        ShowRow(FontFamilyLabel, FontFamilyMixed, FontFamilyTag, FontFamilyReset, _fontFamilyChanged, _state.FontFamily.IsMixed);
        ShowRow(FontSizeLabel, FontSizeMixed, FontSizeTag, FontSizeReset, _fontSizeChanged, _state.FontSize.IsMixed);

        // "mixed" is shown only until the port is touched. After that, a blank box means the
        // default port.
        PortPlaceholder.Text = _state.Port.IsMixed && !_portChanged ? "mixed" : "default";
        PortPlaceholder.Visibility = PortBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        FontSizePlaceholder.Text = _state.FontSize.IsMixed && !_fontSizeChanged ? "mixed" : "inherit";
        FontSizePlaceholder.Visibility = FontSizeBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // A typed password and "Clear saved passwords" exclude each other.
        ClearPasswordsBox.IsEnabled = !PasswordTyped;
        PasswordBox.IsEnabled = !(ClearPasswordsBox.IsChecked == true);

        // The placeholder keeps the real password unread during preview. The Own change still
        // shows that a password was typed.
        var (changes, error) = Collect(TypedPlaceholder);

        if (error is not null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
        }
        else
        {
            ErrorText.Visibility = Visibility.Collapsed;
        }

        SummaryText.Text = Summary(changes);
        // OK needs both no validation error and at least one change.
        OkButton.IsEnabled = error is null && !changes.IsEmpty;
    }

    /// <summary>
    /// Shows how many of the connections are RDP once the Type edit is applied. Font does
    /// not apply to those, and the Font rows are disabled when every connection is RDP.
    /// </summary>
    private void ShowRdpNote()
    {
        // This change set carries only the Type edit, so TypeAfter tells each connection's type as
        // it would be after that edit.
        var typeOnly = new MultiEditChanges
        {
            Type = _typeChanged && TypeBox.SelectedItem is TypeChoice type ? type.Value : (ConnectionType?)null,
        };

        var total = _connections.Distinct().Count(c => MultiEdit.TypeAfter(typeOnly, c) == ConnectionType.Rdp);
        // The total > 0 test keeps an empty list from counting as all RDP.
        var all = total > 0 && total == _connections.Distinct().Count();

        // Example: 3 connections of which exactly 1 ends up RDP gives "1 RDP connection is not
        // changed by Font." If all 3 end up RDP, the font rows are disabled.
        RdpNote.Text = all
            ? (typeOnly.Type is null ? "These are" : "These will be") + " RDP connections: Font does not apply to them (the remote machine draws RDP)."
            : total == 1
                ? "1 RDP connection is not changed by Font."
                : $"{total} RDP connections are not changed by Font.";
        RdpNote.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
        FontRows.IsEnabled = !all;

        // Font edits cannot apply once every connection is RDP, so they are dropped.
        if (all && (_fontFamilyChanged || _fontSizeChanged))
        {
            ResetFontFamily();
            ResetFontSize();
        }
    }

    private string? Summary(MultiEditChanges changes)
    {
        var summary = MultiEdit.Summary(changes, _connections, _vm.Vault);
        // Every case except Own with an empty username returns the shared summary unchanged.
        if (changes.Credential is not CredentialChange.Own { Username: "" })
            return summary;

        // A blank username is spelled out in the summary itself.
        var local = _state.Count - _state.NonNetworkCount;
        return $"{summary.TrimEnd('.')} and leave the username blank on {local} connection{(local == 1 ? "" : "s")} (asked for at connect).";
    }

    private static void ShowRow(TextBlock label, TextBlock mixed, Border tag, Button reset,
        bool changed, bool isMixed)
    {
        // The label is bold and the tag and Reset button are shown only for touched rows.
        // "(mixed)" is hidden as soon as the row is touched.
        label.FontWeight = changed ? FontWeights.Bold : FontWeights.Normal;
        tag.Visibility = reset.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;
        mixed.Visibility = isMixed && !changed ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- collecting ------------------------------------------------------------------------

    /// <returns>The changes the form describes, and the first validation error, if any.</returns>
    private (MultiEditChanges Changes, string? Error) Collect(string typedPassword)
    {
        // Each later check uses ??=, so the first error found is the one reported.
        string? error = null;

        ColorChange? color = null;
        if (_colorChanged)
        {
            if (ColorPicker.TryGetColor(out var value, out var reason)) color = new ColorChange(value);
            else error = reason;
        }

        var type = _typeChanged && TypeBox.SelectedItem is TypeChoice typeChoice ? typeChoice.Value : (ConnectionType?)null;

        PortChange? port = null;
        if (_portChanged)
        {
            var text = PortBox.Text.Trim();
            // A blank port is a change to the default port, not a missing value. Example: "0",
            // "70000" or "80a" each give the port error.
            if (text.Length == 0) port = new PortChange(null);
            else if (int.TryParse(text, out var value) && value is >= 1 and <= 65535) port = new PortChange(value);
            else error ??= "Port must be a number from 1 to 65535, or blank for the default.";
        }

        CredentialChange? credential = null;
        if (_credentialChanged)
        {
            if (FromFolderRadio.IsChecked == true)
            {
                credential = new CredentialChange.FromFolder();
            }
            else if (SavedRadio.IsChecked == true)
            {
                // Choosing "(none)" passes here with a null Id. Only a missing selection is an
                // error.
                if (SavedBox.SelectedItem is CredentialChoice choice) credential = new CredentialChange.Saved(choice.Id);
                else error ??= "Choose a saved credential, or (none).";
            }
            else if (OwnRadio.IsChecked == true)
            {
                // A checked clear box sends an empty password. A typed password sends the given
                // text. Otherwise null is sent, which leaves the passwords as they are.
                var password = ClearPasswordsBox.IsChecked == true ? "" : PasswordTyped ? typedPassword : null;
                credential = new CredentialChange.Own(UserBox.Text.Trim(), password);
            }
        }

        FontFamilyChange? fontFamily = null;
        if (_fontFamilyChanged)
        {
            // "(inherit)" has a null Family and becomes FontFamilyChange(null).
            if (FontFamilyBox.SelectedItem is FontChoice choice) fontFamily = new FontFamilyChange(choice.Family);
            else error ??= "Choose a font family, or (inherit).";
        }

        FontSizeChange? fontSize = null;
        if (_fontSizeChanged)
        {
            // There is no separate blank check here. Blank text goes to TerminalFonts.TryParseSize
            // like any other input.
            if (TerminalFonts.TryParseSize(FontSizeBox.Text, out var value)) fontSize = new FontSizeChange(value);
            else error ??= "Font size must be a whole number from 6 to 48, or blank to inherit.";
        }

        return (new MultiEditChanges
        {
            Color = color, Type = type, Port = port, Credential = credential,
            FontFamily = fontFamily, FontSize = fontSize,
        }, error);
    }

    // ---- inner types -----------------------------------------------------------------------

    private sealed record TypeChoice(ConnectionType Value, string Display);
    /// <summary>
    /// A null Id marks the "(none)" entry.
    /// </summary>
    private sealed record CredentialChoice(Guid? Id, string Display);
    private sealed record FontChoice(string? Family, string Display);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The real password is read only here. When nothing is typed, the empty string is never
        // used, because Collect passes the password only when PasswordTyped is true.
        var (changes, error) = Collect(PasswordTyped ? PasswordBox.Password : "");
        // Collect runs again because the fields may have changed since the last Refresh.
        if (error is not null || changes.IsEmpty) return;

        // If the user answers anything other than Yes, the dialog stays open with the form
        // unchanged.
        var removed = MultiEdit.PasswordsRemoved(changes, _connections, _vm.Vault);
        if (removed > 0)
        {
            var count = removed == 1 ? "1 stored password" : $"{removed} stored passwords";
            if (MessageBox.Show(this, $"This removes {count}. Continue?", Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        // Changes is set before DialogResult, because setting DialogResult closes the modal window
        // and the caller reads Changes after that.
        Changes = changes;
        DialogResult = true;
    }
}
