/*
 * Edits a new or existing folder in a modal dialog. The constructor fills the controls from the
 * existing folder, from what the parent would pass down, and from the document's saved
 * credentials. Ok_Click sets the public properties only once every check passes. The caller then
 * reads them or calls ToDraft, which builds from those properties rather than from the controls.
 * The password goes back through OwnPassword and is never put on the draft.
 */
using System.Windows;
using System.Windows.Controls;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Storage;
using DirtyTS.Core.Terminal;
using DirtyTS.ViewModels;

namespace DirtyTS.Views;

public partial class FolderDialog : Window
{
    /// <summary>
    /// Null when a new folder is being created; gives the draft its Id and lets an own credential
    /// keep its existing Id.
    /// </summary>
    private readonly Folder? _existing;

    public string FolderName { get; private set; } = "";
    public string? FolderColor { get; private set; }
    public string? FolderDescription { get; private set; }
    public TerminalFont? FolderFont { get; private set; }
    public NodeCredentialChoice CredentialChoice { get; private set; }
    /// <summary>The document credential when <see cref="CredentialChoice"/> is
    /// <see cref="NodeCredentialChoice.Saved"/>; the owner stores its Id.</summary>
    public Credential? SavedCredential { get; private set; }
    /// <summary>Owned-credential attributes; the owner stores the password in
    /// the vault under the id of the credential built by <see cref="ToDraft"/>.</summary>
    public string OwnUsername { get; private set; } = "";
    /// <summary>
    /// Null until OK is pressed with Own chosen; unlike the username it is not trimmed.
    /// </summary>
    public string? OwnPassword { get; private set; }
    /// <summary>
    /// Edit a folder that sits under <paramref name="parent"/>. The inherited
    /// font is resolved from the parent chain, not from the folder itself.
    /// </summary>
    public FolderDialog(ConnectionTreeViewModel vm, Folder? existing, Folder? parent, bool managed = false)
    {
        InitializeComponent();
        _existing = existing;
        NameBox.Text = existing?.Name ?? "";
        ColorPicker.SetColor(existing?.Color);
        DescriptionBox.Text = existing?.Description ?? "";
        // Shows what the folder would inherit from its parent.
        CurrentlyText.Text = CredentialText.Currently(vm, parent);
        FontPicker.SetFont(existing?.Font?.Family, existing?.Font?.Size);
        var settings = (Application.Current as App)?.Settings;
        // The app-wide terminal font settings are the last fallback, or nulls are passed when the
        // running application is not this App.
        var inherited = TerminalFonts.Effective(parent, vm.Index, settings?.TerminalFontFamily, settings?.TerminalFontSize);
        FontPicker.SetInherited(inherited, null);
        // Each saved credential is labelled as "Name (Username)". The first is preselected so
        // Saved has a choice, with no selection when the document has none.
        SavedBox.ItemsSource = vm.Document.Credentials.Select(c => new SavedChoice(c, $"{c.Name} ({c.Username})")).ToList();
        SavedBox.SelectedIndex = SavedBox.Items.Count > 0 ? 0 : -1;
        // A new folder, or one flagged to inherit, starts on Inherit. An own credential wins over
        // a saved id. A saved id that matches no document credential falls through to None.
        if (existing == null || existing.InheritCredential)
            InheritRadio.IsChecked = true;
        else if (existing.OwnCredential is { } own)
        {
            OwnRadio.IsChecked = true;
            UserBox.Text = own.Username;
            // The password is read back from the vault by the credential's Id; a missing entry
            // shows as empty.
            PasswordBox.Password = vm.Vault.Get(VaultKeys.Password(own.Id)) ?? "";
        }
        else if (existing.SavedCredentialId is { } sid
            && SavedBox.Items.Cast<SavedChoice>().FirstOrDefault(c => c.Credential.Id == sid) is { } found)
        {
            SavedRadio.IsChecked = true;
            SavedBox.SelectedItem = found;
        }
        else
        {
            // No credential at all, custom or saved.
            NoneRadio.IsChecked = true;
        }
        // Only name and credentials are locked; colour, description and font stay editable and
        // still pass through Ok_Click.
        if (managed)
        {
            ManagedNote.Text = "Managed by Windows Terminal sync: only Color, Font and Description can be changed here.";
            ManagedNote.Visibility = Visibility.Visible;
            NameBox.IsReadOnly = true;
            NameBox.ToolTip = "Managed by Windows Terminal sync";
            CredentialsPanel.IsEnabled = false;
            CredentialsPanel.ToolTip = "Managed by Windows Terminal sync";
            ToolTipService.SetShowOnDisabled(CredentialsPanel, true);
        }
        Loaded += (_, _) => { if (managed) DescriptionBox.Focus(); else { NameBox.Focus(); NameBox.SelectAll(); } };
    }

    /// <summary>The credential mode switches which credential controls are
    /// visible; None and Inherit need no fields at all. Guard against
    /// handlers firing during InitializeComponent, before the panels exist.</summary>
    private void CredMode_Changed(object sender, RoutedEventArgs e)
    {
        if (OwnPanel == null)
            return;
        OwnPanel.Visibility = OwnRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SavedBox.Visibility = SavedRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The configured (unsaved) folder; an own credential keeps the
    /// existing one's id, and the owner writes its password to the vault.</summary>
    public Folder ToDraft()
    {
        // Calling this before a successful OK builds from the property defaults, such as an empty
        // name.
        var draft = new Folder
        {
            Id = _existing?.Id ?? Guid.NewGuid(),
            Name = FolderName,
            Color = FolderColor,
            Description = FolderDescription,
            Font = FolderFont,
        };
        // None falls through the switch without setting any credential field.
        switch (CredentialChoice)
        {
            case NodeCredentialChoice.Inherit:
                draft.InheritCredential = true;
                break;
            case NodeCredentialChoice.Saved:
                draft.SavedCredentialId = SavedCredential?.Id;
                break;
            case NodeCredentialChoice.Own:
                // Own with blank username and password and no earlier own credential yields no
                // credential. An earlier one is kept even when blanked, so its Id and vault entry
                // stay linked.
                if (string.IsNullOrEmpty(OwnUsername) && string.IsNullOrEmpty(OwnPassword) && _existing?.OwnCredential == null)
                    break;
                draft.OwnCredential = new Credential
                {
                    Id = _existing?.OwnCredential?.Id ?? Guid.NewGuid(),
                    Name = FolderName,
                    Username = OwnUsername,
                };
                break;
        }
        return draft;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Checks stop at the first failure and leave the dialog open with the message shown; no
        // property changes until all pass.
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { Fail("Name is required."); return; }
        if (!ColorPicker.TryGetColor(out var color, out var colorError)) { Fail(colorError!); return; }
        if (SavedRadio.IsChecked == true && SavedBox.SelectedItem is not SavedChoice)
        { Fail("Choose a saved credential, or pick another option."); return; }
        if (!FontPicker.TryGetFont(out var font, out var fontError)) { Fail(fontError!); FontPicker.FocusSize(); return; }
        FolderName = NameBox.Text.Trim();
        FolderColor = color;
        FolderDescription = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim();
        FolderFont = font;
        if (InheritRadio.IsChecked == true) { CredentialChoice = NodeCredentialChoice.Inherit; }
        else if (SavedRadio.IsChecked == true)
        {
            CredentialChoice = NodeCredentialChoice.Saved;
            SavedCredential = ((SavedChoice)SavedBox.SelectedItem).Credential;
        }
        else if (OwnRadio.IsChecked == true)
        {
            CredentialChoice = NodeCredentialChoice.Own;
            OwnUsername = UserBox.Text.Trim();
            OwnPassword = PasswordBox.Password;
        }
        else { CredentialChoice = NodeCredentialChoice.None; }
        DialogResult = true;
    }

    private void Fail(string msg) { ErrorText.Text = msg; ErrorText.Visibility = Visibility.Visible; }

    /// <summary>
    /// Pairs a credential with the label the combo box shows through DisplayMemberPath.
    /// </summary>
    private sealed record SavedChoice(Credential Credential, string Display);
}
