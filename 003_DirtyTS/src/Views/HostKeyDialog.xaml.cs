/*
 * Shows a modal prompt asking whether to trust a server host key and reports the answer as a bool.
 * The private constructor fills read-only fields from a HostKeyPromptRequest. The warning box
 * appears only when the warning text is not blank. Ask is the only way in: it picks an owner or
 * centres on screen, lets a cancellation token close the window, and returns true only when
 * Trust_Click has set DialogResult.
 */
using System.Threading;
using System.Windows;

namespace DirtyTS.Views;

/// <summary>What the trust prompt needs to say: which connection and server, the key type,
/// its fingerprint and an optional warning.</summary>
public sealed record HostKeyPromptRequest(string ConnectionName, string Host, int Port, string KeyType, string Fingerprint, string Warning);

/// <summary>Asks whether to trust a server's host key before connecting.</summary>
public partial class HostKeyDialog : Window
{
    private HostKeyDialog(HostKeyPromptRequest request)
    {
        InitializeComponent();
        Header.Text = request.ConnectionName;
        // Port 22 shows only the host; any other port is appended, so port 2222 on "srv" shows
        // "srv:2222".
        HostText.Text = request.Port == 22 ? request.Host : $"{request.Host}:{request.Port}";
        KeyTypeBox.Text = request.KeyType;
        FingerprintBox.Text = request.Fingerprint;
        if (!string.IsNullOrWhiteSpace(request.Warning))
        {
            WarningText.Text = request.Warning;
            WarningBox.Visibility = Visibility.Visible;
        }

        // Cancel gets first focus, so a stray keypress declines rather than trusts.
        Loaded += (_, _) => CancelButton.Focus();
    }

    /// <summary>Shows the prompt and waits for the answer; true only for an explicit "Continue connecting"
    /// (closing the window is a cancel). Cancelling the token closes the dialog.</summary>
    public static bool Ask(Window? owner, HostKeyPromptRequest request, CancellationToken ct)
    {
        // A token that is already cancelled returns false without building the window.
        if (ct.IsCancellationRequested)
            return false;

        var dlg = new HostKeyDialog(request);
        // An owner that isn't loaded can't own a dialog, so the dialog centres on screen instead
        // of on an owner.
        if (owner != null && owner.IsLoaded)
            dlg.Owner = owner;
        else
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The token callback can run on another thread, so closing goes through the dialog's
        // dispatcher. IsVisible skips a dialog that has already closed. Disposing the registration
        // when Ask returns stops later cancels from touching the window.
        using var c = ct.Register(() => dlg.Dispatcher.BeginInvoke(() => { if (dlg.IsVisible) dlg.Close(); }));
        // ShowDialog returns null or false for Cancel, the close box or a token close; each of
        // these maps to false.
        return dlg.ShowDialog() == true;
    }

    /// <summary>
    /// Setting DialogResult closes the dialog and makes ShowDialog return true.
    /// </summary>
    private void Trust_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
