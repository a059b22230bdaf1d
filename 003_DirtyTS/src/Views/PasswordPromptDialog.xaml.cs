/*
 * Asks modally for a connection's user name and password, or for a private key's passphrase when
 * the request names a key. A message from an earlier attempt shows above the fields, and a save
 * box shows when the request offers saving. Ask is the only way in; it returns null on Cancel.
 */
using System.Windows;
using DirtyTS.ViewModels;

namespace DirtyTS.Views;

/// <summary>The credential prompt the shell and the SSH host open before or during a connect.</summary>
public partial class PasswordPromptDialog : Window
{
    private readonly bool _passphrase;

    private PasswordPromptDialog(CredentialPromptRequest request)
    {
        InitializeComponent();
        Title = request.ConnectionName;
        HeaderText.Text = request.ConnectionName;
        HostText.Text = request.Host;
        if (!string.IsNullOrEmpty(request.Message))
        {
            MessageText.Text = request.Message;
            MessageText.Visibility = Visibility.Visible;
        }
        _passphrase = request.PassphraseForKey is not null;
        if (_passphrase)
        {
            // A key's passphrase: no user name, and the label names the key file.
            UserPanel.Visibility = Visibility.Collapsed;
            PasswordLabel.Text = "Passphrase for " + System.IO.Path.GetFileName(request.PassphraseForKey);
            SaveBox.Content = "Remember passphrase";
        }
        UserBox.Text = request.Username ?? "";
        SaveBox.Visibility = request.OfferSave ? Visibility.Visible : Visibility.Collapsed;
        // The cursor goes where the typing starts: the user name when it is missing.
        Loaded += (_, _) =>
        {
            if (!_passphrase && UserBox.Text.Length == 0) UserBox.Focus();
            else PasswordBox.Focus();
        };
    }

    /// <summary>Shows the prompt, owned by <paramref name="owner"/> when it is loaded; null when
    /// the user cancels.</summary>
    public static CredentialPromptResult? Ask(Window? owner, CredentialPromptRequest request)
    {
        var dialog = new PasswordPromptDialog(request);
        if (owner != null && owner.IsLoaded)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CredentialPromptResult? result = null;
        if (dialog.ShowDialog() == true)
            result = new CredentialPromptResult(
                dialog._passphrase ? request.Username : dialog.UserBox.Text.Trim(),
                dialog.PasswordBox.Password,
                request.OfferSave && dialog.SaveBox.IsChecked == true);
        dialog.PasswordBox.Clear();
        return result;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
