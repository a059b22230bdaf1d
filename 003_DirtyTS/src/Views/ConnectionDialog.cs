/*
 * Collects and checks the fields for one saved connection, then hands back a new Connection plus
 * the folder it belongs in, with any password and key passphrase returned separately. Picking a
 * type in TypeBox_SelectionChanged decides which panels show, and Ok_Click sends Serial and Local
 * to their own validators while every other type goes through the host, port and credential path.
 * Each OK path checks its fields in order, shows the first failure through Fail and returns, so
 * the dialog stays open. Only a fully valid path sets ParentFolder and Result before DialogResult,
 * so callers read them after a true result. InitSerialLists must run before ShowSerial, which
 * casts the list sources it sets up.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Storage;
using DirtyTS.Core.Terminal;
using DirtyTS.ViewModels;
using Microsoft.Win32;

namespace DirtyTS.Views;

public partial class ConnectionDialog : Window
{
    /// <summary>
    /// Set only at the end of a successful OK path, right after ParentFolder and just before
    /// DialogResult becomes true.
    /// </summary>
    public Connection? Result { get; private set; }
    public Folder? ParentFolder { get; private set; }
    /// <summary>
    /// The own-credential password travels here, not inside the Connection, because the Credential
    /// built in Ok_Click carries only an Id, a name and a user name; serial and local OKs set it to
    /// null.
    /// </summary>
    public string? OwnPassword { get; private set; }
    /// <summary>
    /// Taken from the passphrase box for every network type except RDP; serial and local OKs set it
    /// to null.
    /// </summary>
    public string? KeyPassphrase { get; private set; }

    /// <summary>
    /// Only the suggested rates: BaudBox is editable, and OkSerial accepts any positive whole
    /// number typed there.
    /// </summary>
    private static readonly int[] BaudRates =
        { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };

    /// <summary>
    /// The connection being edited, or null when adding; it supplies the Id kept across the edit,
    /// the own credential's Id, and a local connection's profile link and elevation.
    /// </summary>
    private readonly Connection? _existing;
    /// <summary>
    /// Gives the folder tree root, the parent index used for labels and fonts, and the data root
    /// that key paths are resolved against.
    /// </summary>
    private readonly ConnectionTreeViewModel _vm;

    /// <summary>
    /// Adds a connection under <paramref name="parent"/> when <paramref name="existing"/> is null,
    /// otherwise edits it (a prepared duplicate is edited the same way). A managed connection has
    /// the fields Windows Terminal sync owns locked.
    /// </summary>
    public ConnectionDialog(ConnectionTreeViewModel vm, Connection? existing, Folder parent, bool managed)
    {
        _vm = vm;
        _existing = existing;
        InitializeComponent();
        InitSerialLists();

        TypeBox.ItemsSource = Enum.GetValues<ConnectionType>();
        // Every folder that takes new connections, plus the one this connection starts in.
        var folders = new List<FolderChoice>();
        void AddFolders(Folder f)
        {
            if (f == parent || vm.AcceptsChildren(f)) folders.Add(new FolderChoice(f, Label(vm, f)));
            foreach (var child in f.Children.OfType<Folder>()) AddFolders(child);
        }
        AddFolders(vm.Document.Root);
        FolderBox.ItemsSource = folders;
        // Each saved credential is labelled "Name (Username)"; the first is preselected.
        SavedBox.ItemsSource = vm.Document.Credentials.Select(c => new CredentialChoice(c, $"{c.Name} ({c.Username})")).ToList();
        SavedBox.SelectedIndex = SavedBox.Items.Count > 0 ? 0 : -1;

        var conn = existing ?? new Connection();
        NameBox.Text = conn.Name;
        TypeBox.SelectedItem = conn.Type;
        HostBox.Text = conn.Host;
        PortBox.Text = conn.Port?.ToString() ?? "";
        FolderBox.SelectedItem = folders.FirstOrDefault(f => f.Folder == parent);
        ColorPicker.SetColor(conn.Color);
        DescriptionBox.Text = conn.Description ?? "";
        FontPicker.SetFont(conn.Font?.Family, conn.Font?.Size);

        // A new connection, or one flagged to inherit, starts on From folder; an own credential
        // wins over a saved id; anything else shows an empty own credential, which saves as none.
        if (existing == null || existing.InheritCredential)
            FromFolderRadio.IsChecked = true;
        else if (existing.SavedCredentialId is { } sid && existing.OwnCredential == null
                 && SavedBox.Items.Cast<CredentialChoice>().FirstOrDefault(c => c.Credential.Id == sid) is { } found)
        {
            SavedRadio.IsChecked = true;
            SavedBox.SelectedItem = found;
        }
        else
        {
            OwnRadio.IsChecked = true;
            if (existing.OwnCredential is { } own)
            {
                UserBox.Text = own.Username;
                PasswordBox.Password = vm.Vault.Get(VaultKeys.Password(own.Id)) ?? "";
            }
        }

        DomainBox.Text = conn.Rdp.Domain ?? "";
        ClipboardBox.IsChecked = conn.Rdp.RedirectClipboard;
        DrivesBox.IsChecked = conn.Rdp.RedirectDrives;
        KeyBox.Text = conn.Ssh.PrivateKeyPath ?? "";
        // The stored passphrase goes back into its box, so saving the edit keeps it.
        if (existing != null) PassphraseBox.Password = vm.Vault.Get(VaultKeys.KeyPassphrase(existing.Id)) ?? "";
        if (existing != null) ShowSerial(existing.Serial);
        CommandLineBox.Text = conn.Local.CommandLine;
        StartingDirectoryBox.Text = conn.Local.StartingDirectory;

        if (managed) LockSyncedFields();
        Loaded += (_, _) => { if (managed) DescriptionBox.Focus(); else { NameBox.Focus(); NameBox.SelectAll(); } };
    }

    /// <summary>Windows Terminal sync owns the name, launch command, starting directory, folder
    /// and type of a synced entry, so those fields are locked; the rest stays editable.</summary>
    private void LockSyncedFields()
    {
        ManagedNote.Text =
            "Managed by Windows Terminal sync: only Color, Font and Description can be changed here.";
        ManagedNote.Visibility = Visibility.Visible;
        NameBox.IsReadOnly = true;
        CommandLineBox.IsReadOnly = true;
        StartingDirectoryBox.IsReadOnly = true;
        TypeBox.IsEnabled = false;
        FolderBox.IsEnabled = false;
        BrowseFolderButton.IsEnabled = false;
        foreach (var field in new FrameworkElement[]
                     { NameBox, CommandLineBox, StartingDirectoryBox, TypeBox, FolderBox, BrowseFolderButton })
        {
            field.ToolTip = "Managed by Windows Terminal sync";
            // TypeBox, FolderBox and the browse button are disabled rather than read-only, and WPF
            // hides tooltips on disabled elements unless this is set.
            ToolTipService.SetShowOnDisabled(field, true);
        }
    }

    /// <summary>
    /// Shown in FolderBox through DisplayMemberPath="Display", so the indented label appears while
    /// the Folder rides along.
    /// </summary>
    private sealed record FolderChoice(Folder Folder, string Display);

    private sealed record CredentialChoice(Credential Credential, string Display);

    /// <summary>
    /// One generic pair for the stop-bits and handshake boxes; the enum value is read back from
    /// Value in OkSerial.
    /// </summary>
    private sealed record Choice<T>(T Value, string Display);

    /// <summary>
    /// Indents by three spaces per ancestor between the folder and the root; a top-level folder
    /// gets no indent, and a folder whose parent sits directly under root gets 3 spaces, because
    /// the loop stops once it reaches the root.
    /// </summary>
    private static string Label(ConnectionTreeViewModel vm, Folder f)
    {
        if (f == vm.Document.Root) return "(root)";
        var depth = 0;
        for (var p = vm.Index.ParentOf(f.Id); p != null && p != vm.Document.Root; p = vm.Index.ParentOf(p.Id))
            depth++;
        return new string(' ', depth * 3) + f.Name;
    }

    private void TypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RdpPanel == null) return; // fires during InitializeComponent
        // The as-cast yields null when nothing is selected.
        var type = TypeBox.SelectedItem as ConnectionType?;
        var serial = type == ConnectionType.Serial;
        var local = type == ConnectionType.Local;
        // With no type chosen, both this and the font test below count as true, so host, port,
        // credentials and font stay visible.
        var network = type is not { } t || ConnectionTypes.IsNetwork(t);

        RdpPanel.Visibility = Vis(type == ConnectionType.Rdp);
        FontPanel.Visibility = Vis(type is not { } f || ConnectionTypes.IsTerminal(f));
        SshPanel.Visibility = Vis(type == ConnectionType.Ssh);
        HostField.Visibility = Vis(network);
        PortField.Visibility = Vis(network);
        CredentialPanel.Visibility = Vis(network);
        SerialPortField.Visibility = Vis(serial);
        SerialPanel.Visibility = Vis(serial);
        // Local takes no typed host or port, but keeps the colour pickers below
        LocalCommandField.Visibility = Vis(local);
        LocalPanel.Visibility = Vis(local);
        return;

        static Visibility Vis(bool v) => v ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>GetPortNames only lists the ports present right now, so the port box also takes
    /// a typed name; the baud box likewise takes any rate besides the listed ones.</summary>
    private void InitSerialLists()
    {
        string[] found;
        // A failure to list ports leaves the list empty, but the editable box still takes a typed
        // name.
        try { found = SerialPort.GetPortNames(); }
        catch (Exception) { found = []; }
        // Duplicates differing only by case are dropped, and sorting by length first puts COM2
        // before COM10 where a plain text sort would not.
        SerialPortBox.ItemsSource = found.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p.Length).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

        BaudBox.ItemsSource = BaudRates;
        DataBitsBox.ItemsSource = new[] { 5, 6, 7, 8 };
        ParityBox.ItemsSource = Enum.GetValues<Parity>();
        // Set here because the XAML gives StopBitsBox no DisplayMemberPath, while HandshakeBox
        // gets its path from the XAML.
        StopBitsBox.DisplayMemberPath = nameof(Choice<StopBits>.Display);
        StopBitsBox.ItemsSource = new List<Choice<StopBits>>
        {
            new(StopBits.One, "1"), new(StopBits.OnePointFive, "1.5"), new(StopBits.Two, "2")
        };
        HandshakeBox.ItemsSource = new List<Choice<Handshake>>
        {
            new(Handshake.None, "None"),
            new(Handshake.XOnXOff, "XON/XOFF (software)"),
            new(Handshake.RequestToSend, "RTS/CTS (hardware)"),
            new(Handshake.RequestToSendXOnXOff, "RTS/CTS and XON/XOFF")
        };
        // Fills the boxes from a fresh SerialOptions, so a new serial connection starts from those
        // values.
        ShowSerial(new SerialOptions());
    }

    /// <summary>
    /// Depends on InitSerialLists having set List sources. Data bits outside 5–8 fall back to 8,
    /// and a stop-bits or handshake value not in the list falls back to the first entry, so
    /// StopBits.None shows as "1".
    /// </summary>
    private void ShowSerial(SerialOptions o)
    {
        SerialPortBox.Text = o.PortName;
        // Written as Text, not SelectedItem, so a rate missing from the list still appears as
        // typed.
        BaudBox.Text = o.BaudRate.ToString();
        DataBitsBox.SelectedItem = o.DataBits is >= 5 and <= 8 ? o.DataBits : 8;
        ParityBox.SelectedItem = o.Parity;
        StopBitsBox.SelectedItem = ((List<Choice<StopBits>>)StopBitsBox.ItemsSource)
            .FirstOrDefault(c => c.Value == o.StopBits) ?? (Choice<StopBits>)StopBitsBox.ItemsSource.Cast<object>().First();
        HandshakeBox.SelectedItem = ((List<Choice<Handshake>>)HandshakeBox.ItemsSource)
            .FirstOrDefault(c => c.Value == o.Handshake) ?? (Choice<Handshake>)HandshakeBox.ItemsSource.Cast<object>().First();
    }

    private void CredMode_Changed(object sender, RoutedEventArgs e)
    {
        if (OwnPanel == null) return; // fired during InitializeComponent
        // All three panels are recomputed from the radios' current states, so a single Checked
        // handler covers switching in any direction.
        OwnPanel.Visibility = OwnRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SavedBox.Visibility = SavedRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CurrentlyText.Visibility = FromFolderRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FolderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Both the inherited-credential text and the inherited font depend on the chosen folder.
        UpdateCurrently();
        UpdateFontHint();
    }

    /// <summary>Shows the font the connection inherits from the selected folder or the
    /// settings. It changes when the folder changes.</summary>
    private void UpdateFontHint()
    {
        // Null while the dialog is building: the folder box is still empty then
        if (FontPicker == null || FolderBox.SelectedItem is not FolderChoice f) return;
        // When the running application is not App, the settings are null and null family and size
        // are passed on.
        var settings = (Application.Current as App)?.Settings;
        var effective = TerminalFonts.Effective(f.Folder, _vm.Index,
            settings?.TerminalFontFamily, settings?.TerminalFontSize);
        FontPicker.SetInherited(effective, null);
    }

    /// <summary>The chosen font, or null when it's inherited. False means the problem is shown
    /// and focused.</summary>
    private bool TryGetFont(ConnectionType type, out TerminalFont? font)
    {
        font = null;
        // Non-terminal types keep a null font and succeed, so anything left in the hidden picker
        // is ignored.
        if (!ConnectionTypes.IsTerminal(type)) return true;
        if (FontPicker.TryGetFont(out font, out var error)) return true;
        Fail(error);
        FontPicker.FocusSize();
        return false;
    }

    private void UpdateCurrently()
    {
        if (CurrentlyText == null || FolderBox.SelectedItem is not FolderChoice f) return;
        // This text only shows under the From folder choice, and it is refreshed each time the
        // folder changes.
        CurrentlyText.Text = CredentialText.Currently(_vm, f.Folder);
    }

    // ---- controls ----

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select private key",
            Filter = "Key files (*.ppk;id_*;*.pem)|*.ppk;id_*;*.pem|All files (*.*)|*.*"
        };
        // Open in the folder the key already points at
        try
        {
            // The box holds the stored form of the key path; Resolve turns it into a path on disk
            // against the data root, and ToStored below turns the chosen file back into that
            // stored form.
            var current = KeyPaths.Resolve(KeyBox.Text.Trim(), _vm.DataRoot);
            var dir = current == null ? null : Path.GetDirectoryName(current);
            if (dir != null && Directory.Exists(dir)) dlg.InitialDirectory = dir;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { }

        if (dlg.ShowDialog(this) == true)
            KeyBox.Text = KeyPaths.ToStored(dlg.FileName, _vm.DataRoot);
    }

    /// <summary>Folder picker for the local starting directory. The box keeps the typed path as
    /// the fallback, so a directory that can't be shown is just not preselected, never an error.</summary>
    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Select starting directory" };
        try
        {
            var current = StartingDirectoryBox.Text.Trim();
            // Only a bare "~" or "~" followed by a slash or backslash is expanded, so "~\src"
            // becomes the profile path plus "\src", while "~src" is left alone.
            if (current == "~" || current.StartsWith(@"~\", StringComparison.Ordinal)
                || current.StartsWith("~/", StringComparison.Ordinal))
            {
                current = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                          + current[1..];
            }
            // Environment variables such as %USERPROFILE% are expanded after the tilde step, and
            // only for preselection; the box text itself is unchanged.
            current = Environment.ExpandEnvironmentVariables(current);
            if (current.Length > 0 && Directory.Exists(current)) dlg.InitialDirectory = current;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { }

        if (dlg.ShowDialog(this) == true) StartingDirectoryBox.Text = dlg.FolderName;
    }

    // ---- OK ----

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Serial and Local take their own validators, and every other type goes on to the network
        // checks below.
        if (TypeBox.SelectedItem is ConnectionType selected && selected == ConnectionType.Serial)
        {
            OkSerial();
            return;
        }
        if (TypeBox.SelectedItem is ConnectionType chosen && chosen == ConnectionType.Local)
        {
            OkLocal();
            return;
        }

        // Checks run as name, host, port, colour, then font; the first failure shows its message
        // and returns without setting DialogResult.
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { Fail("Name is required."); return; }
        if (string.IsNullOrWhiteSpace(HostBox.Text)) { Fail("Host is required."); return; }

        int? port = null;
        // A blank port stays null, which means the default port; " 22 " is trimmed to 22, while
        // "0" or "70000" fail the range check.
        if (!string.IsNullOrWhiteSpace(PortBox.Text))
        {
            if (!int.TryParse(PortBox.Text.Trim(), out var p) || p is < 1 or > 65535)
            { Fail("Port must be a number from 1 to 65535, or blank for the default."); return; }
            port = p;
        }

        if (!ColorPicker.TryGetColor(out var bg, out var colorError)) { Fail(colorError!); return; }
        var type = (ConnectionType)TypeBox.SelectedItem!;
        if (!TryGetFont(type, out var font)) return;

        // Reusing the existing Id lets an edit replace the same entry instead of adding a new one.
        var conn = new Connection
        {
            Id = _existing?.Id ?? Guid.NewGuid(),
            Name = NameBox.Text.Trim(),
            Type = type,
            Host = HostBox.Text.Trim(),
            Port = port,
            Color = bg,
            Font = font,
            Description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim()
        };

        // Credential
        if (FromFolderRadio.IsChecked == true)
        {
            conn.InheritCredential = true;
        }
        else if (OwnRadio.IsChecked == true)
        {
            var user = UserBox.Text.Trim();
            OwnPassword = PasswordBox.Password;
            // An own credential is made only when a user name or password was entered, or the
            // edited connection already had one, whose Id is then kept.
            if (user.Length > 0 || OwnPassword.Length > 0 || _existing?.OwnCredential != null)
            {
                conn.OwnCredential = new Credential
                {
                    Id = _existing?.OwnCredential?.Id ?? Guid.NewGuid(),
                    Name = conn.Name,
                    Username = user
                };
            }
        }
        else if (SavedBox.SelectedItem is CredentialChoice { Credential: { } cred })
        {
            conn.SavedCredentialId = cred.Id;
        }

        if (type == ConnectionType.Rdp)
        {
            conn.Rdp.Domain = string.IsNullOrWhiteSpace(DomainBox.Text) ? null : DomainBox.Text.Trim();
            conn.Rdp.RedirectClipboard = ClipboardBox.IsChecked == true;
            conn.Rdp.RedirectDrives = DrivesBox.IsChecked == true;
        }
        else
        {
            // Every non-RDP network type lands here; an empty key box stores null, and the
            // passphrase is returned separately rather than stored.
            conn.Ssh.PrivateKeyPath = string.IsNullOrWhiteSpace(KeyBox.Text) ? null : KeyBox.Text.Trim();
            KeyPassphrase = PassphraseBox.Password;
        }

        // The folder and result are set before DialogResult, because setting it ends the modal
        // dialog.
        ParentFolder = ((FolderChoice)FolderBox.SelectedItem).Folder;
        Result = conn;
        DialogResult = true;
    }

    private void OkSerial()
    {
        // The name is optional for serial: a blank name with port COM3 saves the connection as
        // "COM3".
        var port = SerialPortBox.Text.Trim();
        if (port.Length == 0) { Fail("Port is required."); return; }
        // Baud comes from the editable text, so 250000 passes while "abc" or "0" fail.
        if (!int.TryParse(BaudBox.Text.Trim(), out var baud) || baud <= 0)
        { Fail("Baud must be a positive whole number."); return; }
        if (!ColorPicker.TryGetColor(out var bg, out var colorError)) { Fail(colorError!); return; }
        if (!TryGetFont(ConnectionType.Serial, out var font)) return;

        var conn = new Connection
        {
            Id = _existing?.Id ?? Guid.NewGuid(),
            Name = string.IsNullOrWhiteSpace(NameBox.Text) ? port : NameBox.Text.Trim(),
            Type = ConnectionType.Serial,
            Color = bg,
            Font = font,
            Description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim()
        };
        conn.Serial.PortName = port;
        conn.Serial.BaudRate = baud;
        // When a box has no selection, these fall back to 8 data bits, no parity, one stop bit and
        // no handshake.
        conn.Serial.DataBits = DataBitsBox.SelectedItem is int db ? db : 8;
        conn.Serial.Parity = ParityBox.SelectedItem is Parity p ? p : Parity.None;
        conn.Serial.StopBits = (StopBitsBox.SelectedItem as Choice<StopBits>)?.Value ?? StopBits.One;
        conn.Serial.Handshake = (HandshakeBox.SelectedItem as Choice<Handshake>)?.Value ?? Handshake.None;

        // A serial connection carries no password or key, so both returned secrets are null.
        OwnPassword = null;
        KeyPassphrase = null;
        ParentFolder = ((FolderChoice)FolderBox.SelectedItem!).Folder;
        Result = conn;
        DialogResult = true;
    }

    /// <summary>Local: a launch command line and a starting directory instead of a host and
    /// port.</summary>
    private void OkLocal()
    {
        // Name and command line are required; the starting directory may be empty.
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { Fail("Name is required."); return; }
        var commandLine = CommandLineBox.Text.Trim();
        if (commandLine.Length == 0) { Fail("Command line is required."); return; }
        if (!ColorPicker.TryGetColor(out var bg, out var colorError)) { Fail(colorError!); return; }
        if (!TryGetFont(ConnectionType.Local, out var font)) return;

        var conn = new Connection
        {
            Id = _existing?.Id ?? Guid.NewGuid(),
            Name = NameBox.Text.Trim(),
            Type = ConnectionType.Local,
            Color = bg,
            Font = font,
            Description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text.Trim()
        };
        conn.Local.CommandLine = commandLine;
        // Stored trimmed but as typed; the tilde and variable expansion in BrowseFolder_Click only
        // picks where the folder picker opens.
        conn.Local.StartingDirectory = StartingDirectoryBox.Text.Trim();
        // An edited local connection keeps its profile link and elevation
        if (_existing is { Type: ConnectionType.Local })
        {
            conn.Local.ProfileGuid = _existing.Local.ProfileGuid;
            conn.Local.Elevated = _existing.Local.Elevated;
        }

        OwnPassword = null;
        KeyPassphrase = null;
        ParentFolder = ((FolderChoice)FolderBox.SelectedItem!).Folder;
        Result = conn;
        DialogResult = true;
    }

    /// <summary>
    /// The message stays shown until the next failure replaces it; a successful OK closes the
    /// dialog instead.
    /// </summary>
    private void Fail(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }
}
