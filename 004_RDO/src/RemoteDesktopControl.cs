/*
 * Hosts one Remote Desktop ActiveX client inside a WinForms user control and runs its connect,
 * disconnect and status cycle. The client type is chosen by the number
 * AppPaths.RemoteDesktopVersion() returns (5, 6, 7 or 8), and every method switches on that number
 * again instead of keeping it. The constructor builds the layout, creates the matching client,
 * docks it in the inner panel and hooks four shared event handlers. On Load a timer fires once and
 * calls Connect, which copies the stored settings and decrypted credentials onto the client before
 * connecting. The client's events then update a context menu item, a red error box and any
 * subscribers registered through AddStatusChanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AxMSTSCLib;

public sealed partial class RemoteDesktopControl : UserControl
{
    /// <summary>
    /// Replaced by the constructor's argument in SetRemoteDesktopSettings. The initializer only
    /// keeps the field non-null before that call.
    /// </summary>
    private RDO.Data.Types.RemoteDesktop _remoteDesktopSettings = new RDO.Data.Types.RemoteDesktop();
    /// <summary>
    /// Card list searched by GUID whenever settings are applied, for both the connection login and
    /// the gateway login.
    /// </summary>
    private IdCardsNode _idCards = new IdCardsNode();

    /// <summary>
    /// Stores the settings and creates exactly one client for the current version, so at most one
    /// of the four client fields is non-null. For a version outside 5 to 8 no client is created,
    /// and Connect, Disconnect and SetFocus then do nothing. This needs _parentPanel, so it must
    /// run after InitializeComponent.
    /// </summary>
    private void SetRemoteDesktopSettings(RDO.Data.Types.RemoteDesktop remoteDesktopSettings, IdCardsNode idCards)
    {
        _remoteDesktopSettings = remoteDesktopSettings;
        _idCards = idCards;
        switch (AppPaths.RemoteDesktopVersion())
        {
            case 5:
                Rdp5Client = new AxMsRdpClient5();
                // The client goes into _parentPanel rather than straight into this control.
                // DockStyle.Fill then sizes it to the panel, and the panel's Enabled state gates
                // its input.
                _parentPanel.Controls.Add(Rdp5Client);
                Rdp5Client.Enabled = true;
                Rdp5Client.Name = ResourceStrings.LoadString(2016614754);
                Rdp5Client.Dock = DockStyle.Fill;
                // The same four handlers serve every version. RemoteDesktopControlRemoved unhooks
                // them before disposing the client.
                Rdp5Client.OnConnected += AxRdpClientConnected;
                Rdp5Client.OnDisconnected += AxRdpClientDisconnected;
                Rdp5Client.OnLoginComplete += AxRdpClientLoginComplete;
                Rdp5Client.OnConnecting += AxRdpClientConnecting;
                break;
            case 6:
                Rdp6Client = new AxMsRdpClient6();
                _parentPanel.Controls.Add(Rdp6Client);
                Rdp6Client.Enabled = true;
                Rdp6Client.Name = ResourceStrings.LoadString(2016614769);
                Rdp6Client.Dock = DockStyle.Fill;
                Rdp6Client.OnConnected += AxRdpClientConnected;
                Rdp6Client.OnDisconnected += AxRdpClientDisconnected;
                Rdp6Client.OnLoginComplete += AxRdpClientLoginComplete;
                Rdp6Client.OnConnecting += AxRdpClientConnecting;
                break;
            case 7:
                Rdp7Client = new AxMsRdpClient7();
                _parentPanel.Controls.Add(Rdp7Client);
                Rdp7Client.Enabled = true;
                Rdp7Client.Name = ResourceStrings.LoadString(2016614656);
                Rdp7Client.Dock = DockStyle.Fill;
                Rdp7Client.OnConnected += AxRdpClientConnected;
                Rdp7Client.OnDisconnected += AxRdpClientDisconnected;
                Rdp7Client.OnLoginComplete += AxRdpClientLoginComplete;
                Rdp7Client.OnConnecting += AxRdpClientConnecting;
                break;
            case 8:
                Rdp8Client = new AxMsRdpClient8NotSafeForScripting();
                _parentPanel.Controls.Add(Rdp8Client);
                Rdp8Client.Enabled = true;
                Rdp8Client.Name = ResourceStrings.LoadString(2016614703);
                Rdp8Client.Dock = DockStyle.Fill;
                Rdp8Client.OnConnected += AxRdpClientConnected;
                Rdp8Client.OnDisconnected += AxRdpClientDisconnected;
                Rdp8Client.OnLoginComplete += AxRdpClientLoginComplete;
                Rdp8Client.OnConnecting += AxRdpClientConnecting;
                break;
        }
    }

    /// <summary>
    /// Multicast delegate fields exposed through the Add and Remove methods below instead of C#
    /// events. Null means there are no subscribers.
    /// </summary>
    private StatusChangedHandler _statusChanged;
    private CommandEventHandler _commandRequested;

    public delegate void CommandEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Receives the new connection state. It is raised with Connecting, Connected, LoggedIn or
    /// Disconnected by the client event handlers.
    /// </summary>
    public delegate void StatusChangedHandler(object sender, IconStyle status);

    /// <summary>
    /// Adding the same handler twice makes it run twice per raise, because delegate combination
    /// keeps duplicates.
    /// </summary>
    public void AddStatusChanged(StatusChangedHandler handler)
    {
        _statusChanged += handler;
    }

    /// <summary>
    /// Removes the last matching entry. Removing a handler that was never added leaves the list
    /// unchanged.
    /// </summary>
    public void RemoveStatusChanged(StatusChangedHandler handler)
    {
        _statusChanged -= handler;
    }

    public void AddCommandRequested(CommandEventHandler handler)
    {
        _commandRequested += handler;
    }

    public void RemoveCommandRequested(CommandEventHandler handler)
    {
        _commandRequested -= handler;
    }

    /// <summary>
    /// The field is copied to a local before the call so that a removal between the null check and
    /// the invoke cannot null it. The ?. operator skips the call when there are no subscribers.
    /// </summary>
    private void OnStatusChanged(IconStyle status)
    {
        StatusChangedHandler handler = _statusChanged;
        handler?.Invoke(this, status);
    }

    /// <summary>
    /// Raised only by the Close menu item. It passes that click's EventArgs on unchanged, with this
    /// control as sender.
    /// </summary>
    private void OnCommandRequested(EventArgs e)
    {
        CommandEventHandler handler = _commandRequested;
        handler?.Invoke(this, e);
    }

    /// <summary>
    /// Runs on ControlRemoved, that is, whenever any child is removed from this control. It checks
    /// all four fields, so it works whatever the current version is. Setting a field to null
    /// afterwards makes a later Connect or SetFocus return early and turns Disconnect into a no-op.
    /// </summary>
    private void RemoteDesktopControlRemoved(object sender, ControlEventArgs e)
    {
        if (Rdp5Client != null)
        {
            Rdp5Client.OnLoginComplete -= AxRdpClientLoginComplete;
            Rdp5Client.OnConnecting -= AxRdpClientConnecting;
            Rdp5Client.OnConnected -= AxRdpClientConnected;
            Rdp5Client.OnDisconnected -= AxRdpClientDisconnected;
            Controls.Remove(Rdp5Client);
            Rdp5Client.Dispose();
            Rdp5Client = null;
        }
        if (Rdp6Client != null)
        {
            Rdp6Client.OnLoginComplete -= AxRdpClientLoginComplete;
            Rdp6Client.OnConnecting -= AxRdpClientConnecting;
            Rdp6Client.OnConnected -= AxRdpClientConnected;
            Rdp6Client.OnDisconnected -= AxRdpClientDisconnected;
            Controls.Remove(Rdp6Client);
            Rdp6Client.Dispose();
            Rdp6Client = null;
        }
        if (Rdp7Client != null)
        {
            Rdp7Client.OnLoginComplete -= AxRdpClientLoginComplete;
            Rdp7Client.OnConnecting -= AxRdpClientConnecting;
            Rdp7Client.OnConnected -= AxRdpClientConnected;
            Rdp7Client.OnDisconnected -= AxRdpClientDisconnected;
            Controls.Remove(Rdp7Client);
            Rdp7Client.Dispose();
            Rdp7Client = null;
        }
        if (Rdp8Client != null)
        {
            Rdp8Client.OnLoginComplete -= AxRdpClientLoginComplete;
            Rdp8Client.OnConnecting -= AxRdpClientConnecting;
            Rdp8Client.OnConnected -= AxRdpClientConnected;
            Rdp8Client.OnDisconnected -= AxRdpClientDisconnected;
            Controls.Remove(Rdp8Client);
            Rdp8Client.Dispose();
            Rdp8Client = null;
        }
    }

    /// <summary>
    /// Re-applies every setting before each connect, including reconnects started from the context
    /// menu. If the client is null (never created or already torn down), it returns without
    /// connecting.
    /// </summary>
    private void Connect()
    {
        // A version outside 5 to 8 matches no case, so nothing happens.
        switch (AppPaths.RemoteDesktopVersion())
        {
            case 5:
                if (Rdp5Client == null)
                {
                    return;
                }
                SetRemoteDesktopSettings5();
                Rdp5Client.Connect();
                break;
            case 6:
                if (Rdp6Client == null)
                {
                    return;
                }
                SetRemoteDesktopSettings6();
                Rdp6Client.Connect();
                break;
            case 7:
                if (Rdp7Client == null)
                {
                    return;
                }
                SetRemoteDesktopSettings7();
                Rdp7Client.Connect();
                break;
            case 8:
                if (Rdp8Client == null)
                {
                    return;
                }
                SetRemoteDesktopSettings8();
                Rdp8Client.Connect();
                break;
        }
    }

    /// <summary>
    /// The ?. operator makes this a no-op when the client has been torn down. Completion is
    /// reported later through AxRdpClientDisconnected.
    /// </summary>
    private void Disconnect()
    {
        switch (AppPaths.RemoteDesktopVersion())
        {
            case 5:
                Rdp5Client?.Disconnect();
                break;
            case 6:
                Rdp6Client?.Disconnect();
                break;
            case 7:
                Rdp7Client?.Disconnect();
                break;
            case 8:
                Rdp8Client?.Disconnect();
                break;
        }
    }

    /// <summary>
    /// Every exception from Focus is swallowed. A failed focus therefore never aborts
    /// ConnectionTimerTick, which calls this right after Connect.
    /// </summary>
    private void SetFocus()
    {
        switch (AppPaths.RemoteDesktopVersion())
        {
            case 5:
                if (Rdp5Client == null)
                {
                    return;
                }
                try
                {
                    Rdp5Client.Focus();
                }
                catch
                {
                }
                break;
            case 6:
                if (Rdp6Client == null)
                {
                    return;
                }
                try
                {
                    Rdp6Client.Focus();
                }
                catch
                {
                }

                break;
            case 7:
                if (Rdp7Client == null)
                {
                    return;
                }
                try
                {
                    Rdp7Client.Focus();
                }
                catch
                {
                }

                break;
            case 8:
                if (Rdp8Client == null)
                {
                    return;
                }
                try
                {
                    Rdp8Client.Focus();
                }
                catch
                {
                }

                break;
        }
    }

    /// <summary>
    /// Maps the settings onto the version-5 client through AdvancedSettings6 and SecuredSettings2.
    /// Unlike versions 6 to 8, it sets neither ConnectToAdministerServer nor CredSSP support, and
    /// it has no gateway block. When no credential is found, UserName and ClearTextPassword are
    /// left as they were.
    /// </summary>
    private void SetRemoteDesktopSettings5()
    {
        if (Rdp5Client == null)
        {
            return;
        }

        // The control's own Text follows the connection name, as do the titles and texts built
        // below.
        Text = _remoteDesktopSettings.Text;

        // Convert.ToInt32 turns the stored setting into the integer the client property expects.
        // The same is done for the audio and keyboard modes.
        Rdp5Client.AdvancedSettings6.BitmapPersistence = Convert.ToInt32(_remoteDesktopSettings.BitmapCaching);

        Rdp5Client.ColorDepth = _remoteDesktopSettings.ColorDepth;

        // Full-screen title is the connection name, then a fixed resource string, then the host.
        Rdp5Client.FullScreenTitle = _remoteDesktopSettings.Text +
                                     ResourceStrings.LoadString(2016614718) +
                                     _remoteDesktopSettings.Host;

        Rdp5Client.AdvancedSettings6.ConnectToServerConsole = _remoteDesktopSettings.ConnectToConsole;

        // Host is trimmed, so it must be non-null here.
        Rdp5Client.Server = _remoteDesktopSettings.Host.Trim();

        // With an ID card, an empty GUID skips the lookup entirely, and no matching card also
        // leaves user and password unset. The first card whose ID matches wins. Its user is
        // trimmed, so it must be non-null, and its stored password is passed through
        // PasswordCipher.Decrypt only when it is not empty.
        if (_remoteDesktopSettings.UseIdCard)
        {
            if (_remoteDesktopSettings.IdCardGuid != Guid.Empty)
            {
                foreach (IdCardNode treeNode in _idCards.Nodes)
                {
                    if (treeNode.GetCard().ID == _remoteDesktopSettings.IdCardGuid)
                    {
                        Rdp5Client.UserName = treeNode.GetCard().User.Trim();
                        if (treeNode.GetCard().Password != string.Empty)
                        {
                            Rdp5Client.AdvancedSettings6.ClearTextPassword =
                                PasswordCipher.Decrypt(treeNode.GetCard().Password);
                        }
                        break;
                    }
                }
            }
        }
        else
        {
            // Direct login: a null User leaves UserName untouched. The stored Password goes
            // through PasswordCipher.Decrypt only when it differs from string.Empty.
            if (_remoteDesktopSettings.User != null)
            {
                Rdp5Client.UserName = _remoteDesktopSettings.User.Trim();
            }
            if (_remoteDesktopSettings.Password != string.Empty)
            {
                Rdp5Client.AdvancedSettings6.ClearTextPassword =
                    PasswordCipher.Decrypt(_remoteDesktopSettings.Password);
            }
        }

        // A null Domain leaves the client's domain unchanged; otherwise it is trimmed.
        if (_remoteDesktopSettings.Domain != null)
        {
            Rdp5Client.Domain = _remoteDesktopSettings.Domain.Trim();
        }

        Rdp5Client.AdvancedSettings6.RDPPort = _remoteDesktopSettings.Port;
        Rdp5Client.SecuredSettings2.AudioRedirectionMode = Convert.ToInt32(_remoteDesktopSettings.AudioSetting);
        Rdp5Client.SecuredSettings2.KeyboardHookMode = Convert.ToInt32(_remoteDesktopSettings.KeyboardSetting);
        Rdp5Client.AdvancedSettings6.RedirectDrives = _remoteDesktopSettings.RedirectDisks;
        Rdp5Client.AdvancedSettings6.RedirectPorts = _remoteDesktopSettings.RedirectPorts;
        Rdp5Client.AdvancedSettings6.RedirectPrinters = _remoteDesktopSettings.RedirectPrinters;
        Rdp5Client.AdvancedSettings6.RedirectSmartCards = _remoteDesktopSettings.RedirectSmartCard;
        Rdp5Client.AdvancedSettings6.SmartSizing = _remoteDesktopSettings.SmartSize;
        // Fixed for every connection: background input on, and the connection bar shown and
        // pinned. ContainerHandledFullScreen is 0 for versions 5 and 6 but 1 for versions 7 and 8.
        Rdp5Client.AdvancedSettings6.allowBackgroundInput = 1;
        Rdp5Client.AdvancedSettings6.PinConnectionBar = true;
        Rdp5Client.AdvancedSettings6.DisplayConnectionBar = true;
        Rdp5Client.AdvancedSettings6.ContainerHandledFullScreen = 0;
        // Connecting text wraps the connection name between two resource strings. Disconnected
        // text is a resource prefix followed by the name.
        Rdp5Client.ConnectingText = ResourceStrings.LoadString(2016614708) +
                                    _remoteDesktopSettings.Text + ResourceStrings.LoadString(2016614879);
        Rdp5Client.DisconnectedText =
            ResourceStrings.LoadString(2016614869) + _remoteDesktopSettings.Text;

        // Each disallowed feature adds its own power of two: wallpaper 1, contents 2, animation 4,
        // themes 8. The sum therefore equals a bitwise OR. Example: wallpaper and themes off, the
        // rest on, gives 1 + 8 = 9. Everything allowed gives 0, and nothing allowed gives 15.
        int performanceFlags = 0;
        if (!_remoteDesktopSettings.AllowWallpaper)
        {
            performanceFlags += 1;
        }
        if (!_remoteDesktopSettings.AllowContents)
        {
            performanceFlags += 2;
        }
        if (!_remoteDesktopSettings.AllowAnimation)
        {
            performanceFlags += 4;
        }
        if (!_remoteDesktopSettings.AllowThemes)
        {
            performanceFlags += 8;
        }

        Rdp5Client.AdvancedSettings6.PerformanceFlags = performanceFlags;
        Rdp5Client.AdvancedSettings6.AuthenticationLevel = _remoteDesktopSettings.AuthenticationLevel;

        // With AutoExpand the remote desktop takes the client control's current pixel size at the
        // moment Connect runs. Otherwise it uses the configured DisplayHeight and DisplayWidth.
        if (!_remoteDesktopSettings.AutoExpand)
        {
            Rdp5Client.DesktopHeight = _remoteDesktopSettings.DisplayHeight;
            Rdp5Client.DesktopWidth = _remoteDesktopSettings.DisplayWidth;
        }
        else
        {
            Rdp5Client.DesktopHeight = Rdp5Client.Height;
            Rdp5Client.DesktopWidth = Rdp5Client.Width;
        }
    }

    /// <summary>
    /// Same mapping as version 5, but through AdvancedSettings7. It also sets
    /// ConnectToAdministerServer and EnableCredSspSupport.
    /// </summary>
    private void SetRemoteDesktopSettings6()
    {
        if (Rdp6Client == null)
        {
            return;
        }
        Text = _remoteDesktopSettings.Text;

        Rdp6Client.AdvancedSettings7.BitmapPersistence = Convert.ToInt32(_remoteDesktopSettings.BitmapCaching);

        Rdp6Client.ColorDepth = _remoteDesktopSettings.ColorDepth;

        Rdp6Client.FullScreenTitle = _remoteDesktopSettings.Text +
                                     ResourceStrings.LoadString(2016614718) +
                                     _remoteDesktopSettings.Host;

        Rdp6Client.AdvancedSettings7.ConnectToServerConsole = _remoteDesktopSettings.ConnectToConsole;

        // Both console-related flags come from the single ConnectToConsole setting.
        Rdp6Client.AdvancedSettings7.ConnectToAdministerServer = _remoteDesktopSettings.ConnectToConsole;

        Rdp6Client.Server = _remoteDesktopSettings.Host.Trim();

        if (_remoteDesktopSettings.UseIdCard)
        {
            if (_remoteDesktopSettings.IdCardGuid != Guid.Empty)
            {
                foreach (IdCardNode treeNode in _idCards.Nodes)
                {
                    if (treeNode.GetCard().ID == _remoteDesktopSettings.IdCardGuid)
                    {
                        Rdp6Client.UserName = treeNode.GetCard().User.Trim();
                        if (treeNode.GetCard().Password != string.Empty)
                        {
                            Rdp6Client.AdvancedSettings7.ClearTextPassword =
                                PasswordCipher.Decrypt(treeNode.GetCard().Password);
                        }
                        break;
                    }
                }
            }
        }
        else
        {
            if (_remoteDesktopSettings.User != null)
            {
                Rdp6Client.UserName = _remoteDesktopSettings.User.Trim();
            }
            if (_remoteDesktopSettings.Password != string.Empty)
            {
                Rdp6Client.AdvancedSettings7.ClearTextPassword =
                    PasswordCipher.Decrypt(_remoteDesktopSettings.Password);
            }
        }

        if (_remoteDesktopSettings.Domain != null)
        {
            Rdp6Client.Domain = _remoteDesktopSettings.Domain.Trim();
        }

        Rdp6Client.AdvancedSettings7.RDPPort = _remoteDesktopSettings.Port;
        Rdp6Client.SecuredSettings2.AudioRedirectionMode = Convert.ToInt32(_remoteDesktopSettings.AudioSetting);
        Rdp6Client.SecuredSettings2.KeyboardHookMode = Convert.ToInt32(_remoteDesktopSettings.KeyboardSetting);
        Rdp6Client.AdvancedSettings7.RedirectDrives = _remoteDesktopSettings.RedirectDisks;
        Rdp6Client.AdvancedSettings7.RedirectPorts = _remoteDesktopSettings.RedirectPorts;
        Rdp6Client.AdvancedSettings7.RedirectPrinters = _remoteDesktopSettings.RedirectPrinters;
        Rdp6Client.AdvancedSettings7.RedirectSmartCards = _remoteDesktopSettings.RedirectSmartCard;
        Rdp6Client.AdvancedSettings7.SmartSizing = _remoteDesktopSettings.SmartSize;
        Rdp6Client.AdvancedSettings7.allowBackgroundInput = 1;
        Rdp6Client.AdvancedSettings7.PinConnectionBar = true;
        Rdp6Client.AdvancedSettings7.DisplayConnectionBar = true;
        Rdp6Client.AdvancedSettings7.ContainerHandledFullScreen = 0;
        Rdp6Client.ConnectingText = ResourceStrings.LoadString(2016614708) +
                                    _remoteDesktopSettings.Text + ResourceStrings.LoadString(2016614879);
        Rdp6Client.DisconnectedText =
            ResourceStrings.LoadString(2016614869) + _remoteDesktopSettings.Text;

        int performanceFlags = 0;

        if (!_remoteDesktopSettings.AllowWallpaper)
        {
            performanceFlags += 1;
        }
        if (!_remoteDesktopSettings.AllowContents)
        {
            performanceFlags += 2;
        }
        if (!_remoteDesktopSettings.AllowAnimation)
        {
            performanceFlags += 4;
        }
        if (!_remoteDesktopSettings.AllowThemes)
        {
            performanceFlags += 8;
        }


        Rdp6Client.AdvancedSettings7.PerformanceFlags = performanceFlags;
        Rdp6Client.AdvancedSettings7.AuthenticationLevel = _remoteDesktopSettings.AuthenticationLevel;
        Rdp6Client.AdvancedSettings7.EnableCredSspSupport = _remoteDesktopSettings.EnableCredSspSupport;

        if (!_remoteDesktopSettings.AutoExpand)
        {
            Rdp6Client.DesktopHeight = _remoteDesktopSettings.DisplayHeight;
            Rdp6Client.DesktopWidth = _remoteDesktopSettings.DisplayWidth;
        }
        else
        {
            Rdp6Client.DesktopHeight = Rdp6Client.Height;
            Rdp6Client.DesktopWidth = Rdp6Client.Width;
        }
    }

    /// <summary>
    /// Version-7 mapping through AdvancedSettings8, SecuredSettings3 and TransportSettings3. It
    /// adds a Remote Desktop gateway block after the common settings. The decrypted connection
    /// password is kept in a local so the gateway can reuse it when GatewayUseConnectionLogin is
    /// set.
    /// </summary>
    private void SetRemoteDesktopSettings7()
    {
        if (Rdp7Client == null)
        {
            return;
        }

        Text = _remoteDesktopSettings.Text;

        // Stays empty when no password is stored. Unlike versions 5 and 6, a matched card or the
        // direct branch then writes an empty ClearTextPassword instead of leaving the old value.
        string password = string.Empty;
        Rdp7Client.AdvancedSettings8.BitmapPersistence = Convert.ToInt32(_remoteDesktopSettings.BitmapCaching);

        Rdp7Client.ColorDepth = _remoteDesktopSettings.ColorDepth;

        Rdp7Client.FullScreenTitle = _remoteDesktopSettings.Text +
                                     ResourceStrings.LoadString(2016614718) +
                                     _remoteDesktopSettings.Host;

        Rdp7Client.AdvancedSettings8.ConnectToServerConsole = _remoteDesktopSettings.ConnectToConsole;

        Rdp7Client.AdvancedSettings8.ConnectToAdministerServer = _remoteDesktopSettings.ConnectToConsole;

        Rdp7Client.Server = _remoteDesktopSettings.Host.Trim();

        if (_remoteDesktopSettings.UseIdCard)
        {
            if (_remoteDesktopSettings.IdCardGuid != Guid.Empty)
            {
                foreach (IdCardNode treeNode in _idCards.Nodes)
                {
                    if (treeNode.GetCard().ID == _remoteDesktopSettings.IdCardGuid)
                    {
                        Rdp7Client.UserName = treeNode.GetCard().User.Trim();
                        if (treeNode.GetCard().Password != string.Empty)
                        {
                            password = PasswordCipher.Decrypt(treeNode.GetCard().Password);
                        }
                        Rdp7Client.AdvancedSettings8.ClearTextPassword = password;
                        break;
                    }
                }
            }
        }
        else
        {
            if (_remoteDesktopSettings.User != null)
            {
                Rdp7Client.UserName = _remoteDesktopSettings.User.Trim();
            }
            if (_remoteDesktopSettings.Password != string.Empty)
            {
                password = PasswordCipher.Decrypt(_remoteDesktopSettings.Password);
            }
            Rdp7Client.AdvancedSettings8.ClearTextPassword = password;
        }

        if (_remoteDesktopSettings.Domain != null)
        {
            Rdp7Client.Domain = _remoteDesktopSettings.Domain.Trim();
        }

        Rdp7Client.AdvancedSettings8.RDPPort = _remoteDesktopSettings.Port;
        Rdp7Client.SecuredSettings3.AudioRedirectionMode = Convert.ToInt32(_remoteDesktopSettings.AudioSetting);
        Rdp7Client.SecuredSettings3.KeyboardHookMode = Convert.ToInt32(_remoteDesktopSettings.KeyboardSetting);
        Rdp7Client.AdvancedSettings8.RedirectDrives = _remoteDesktopSettings.RedirectDisks;
        Rdp7Client.AdvancedSettings8.RedirectPorts = _remoteDesktopSettings.RedirectPorts;
        Rdp7Client.AdvancedSettings8.RedirectPrinters = _remoteDesktopSettings.RedirectPrinters;
        Rdp7Client.AdvancedSettings8.RedirectSmartCards = _remoteDesktopSettings.RedirectSmartCard;
        Rdp7Client.AdvancedSettings8.SmartSizing = _remoteDesktopSettings.SmartSize;
        Rdp7Client.AdvancedSettings8.allowBackgroundInput = 1;
        Rdp7Client.AdvancedSettings8.PinConnectionBar = true;
        Rdp7Client.AdvancedSettings8.DisplayConnectionBar = true;
        Rdp7Client.AdvancedSettings8.ContainerHandledFullScreen = 1;
        Rdp7Client.ConnectingText = ResourceStrings.LoadString(2016614708) +
                                    _remoteDesktopSettings.Text + ResourceStrings.LoadString(2016614879);
        Rdp7Client.DisconnectedText =
            ResourceStrings.LoadString(2016614869) + _remoteDesktopSettings.Text;

        int performanceFlags = 0;

        if (!_remoteDesktopSettings.AllowWallpaper)
        {
            performanceFlags += 1;
        }
        if (!_remoteDesktopSettings.AllowContents)
        {
            performanceFlags += 2;
        }
        if (!_remoteDesktopSettings.AllowAnimation)
        {
            performanceFlags += 4;
        }
        if (!_remoteDesktopSettings.AllowThemes)
        {
            performanceFlags += 8;
        }

        Rdp7Client.AdvancedSettings8.PerformanceFlags = performanceFlags;
        Rdp7Client.AdvancedSettings8.AuthenticationLevel = _remoteDesktopSettings.AuthenticationLevel;
        Rdp7Client.AdvancedSettings8.EnableCredSspSupport = _remoteDesktopSettings.EnableCredSspSupport;

        // Maps the two settings to GatewayUsageMethod: GatewayUsage 0 with bypass gives 4, 0
        // without bypass gives 0, 8 with bypass gives 2, and 8 without bypass gives 1. The
        // conditions exclude each other, so at most one assignment runs. Any other GatewayUsage
        // value leaves the client's existing method.
        if (_remoteDesktopSettings.GatewayUsage == 0 && _remoteDesktopSettings.GatewayBypass)
        {
            Rdp7Client.TransportSettings3.GatewayUsageMethod = 4u;
        }
        if (_remoteDesktopSettings.GatewayUsage == 0 && !_remoteDesktopSettings.GatewayBypass)
        {
            Rdp7Client.TransportSettings3.GatewayUsageMethod = 0u;
        }
        if (_remoteDesktopSettings.GatewayUsage == 8 && _remoteDesktopSettings.GatewayBypass)
        {
            Rdp7Client.TransportSettings3.GatewayUsageMethod = 2u;
        }
        if (_remoteDesktopSettings.GatewayUsage == 8 && !_remoteDesktopSettings.GatewayBypass)
        {
            Rdp7Client.TransportSettings3.GatewayUsageMethod = 1u;
        }
        // Credential source 0 and profile usage method 1 are fixed. Hostname and domain come from
        // the settings, but the domain may be overwritten just below.
        Rdp7Client.TransportSettings3.GatewayCredsSource = 0u;
        Rdp7Client.TransportSettings3.GatewayHostname = _remoteDesktopSettings.GatewayServer;
        Rdp7Client.TransportSettings3.GatewayDomain = _remoteDesktopSettings.GatewayDomain;
        Rdp7Client.TransportSettings3.GatewayProfileUsageMethod = 1u;
        // Gateway credentials come from one of three sources, in priority order: the connection
        // login already on the client, a gateway ID card found by GUID as above, or the explicit
        // gateway user with its decrypted password. The explicit GatewayUser is assigned without
        // trimming.
        if (_remoteDesktopSettings.GatewayUseConnectionLogin)
        {
            // Reuses the UserName and Domain just written to the client. The password is copied
            // only when one was decrypted above.
            Rdp7Client.TransportSettings3.GatewayUsername = Rdp7Client.UserName;
            if (password != string.Empty)
            {
                Rdp7Client.TransportSettings3.GatewayPassword = password;
            }
            Rdp7Client.TransportSettings3.GatewayDomain = Rdp7Client.Domain;
        }
        else if (_remoteDesktopSettings.GatewayUseIdCard)
        {
            if (_remoteDesktopSettings.GatewayIdCardGuid != Guid.Empty)
            {
                foreach (IdCardNode treeNode in _idCards.Nodes)
                {
                    if (treeNode.GetCard().ID == _remoteDesktopSettings.GatewayIdCardGuid)
                    {
                        Rdp7Client.TransportSettings3.GatewayUsername = treeNode.GetCard().User.Trim();
                        if (treeNode.GetCard().Password != string.Empty)
                        {
                            Rdp7Client.TransportSettings3.GatewayPassword = PasswordCipher.Decrypt(treeNode.GetCard().Password);
                        }
                        break;
                    }
                }
            }
        }
        else
        {
            Rdp7Client.TransportSettings3.GatewayUsername = _remoteDesktopSettings.GatewayUser;
            if (_remoteDesktopSettings.GatewayPassword != string.Empty)
            {
                Rdp7Client.TransportSettings3.GatewayPassword = PasswordCipher.Decrypt(_remoteDesktopSettings.GatewayPassword);
            }
        }

        // Same sizing rule as the other versions: the control's own size under AutoExpand,
        // otherwise the configured dimensions.
        if (!_remoteDesktopSettings.AutoExpand)
        {
            Rdp7Client.DesktopHeight = _remoteDesktopSettings.DisplayHeight;
            Rdp7Client.DesktopWidth = _remoteDesktopSettings.DisplayWidth;
        }
        else
        {
            Rdp7Client.DesktopHeight = Rdp7Client.Height;
            Rdp7Client.DesktopWidth = Rdp7Client.Width;
        }
    }

    /// <summary>
    /// Version-8 mapping, matching version 7 except for the settings interfaces it uses. Most
    /// values go through AdvancedSettings9, but performance flags, authentication level and CredSSP
    /// are written through AdvancedSettings8. The first gateway case writes through
    /// TransportSettings, while all other gateway values go through TransportSettings3.
    /// </summary>
    private void SetRemoteDesktopSettings8()
    {
        if (Rdp8Client == null)
        {
            return;
        }

        Text = _remoteDesktopSettings.Text;

        string password = string.Empty;
        Rdp8Client.AdvancedSettings9.BitmapPersistence = Convert.ToInt32(_remoteDesktopSettings.BitmapCaching);
        Rdp8Client.ColorDepth = _remoteDesktopSettings.ColorDepth;

        Rdp8Client.FullScreenTitle = _remoteDesktopSettings.Text +
                                     ResourceStrings.LoadString(2016614718) +
                                     _remoteDesktopSettings.Host;

        Rdp8Client.AdvancedSettings9.ConnectToServerConsole = _remoteDesktopSettings.ConnectToConsole;

        Rdp8Client.AdvancedSettings9.ConnectToAdministerServer = _remoteDesktopSettings.ConnectToConsole;

        Rdp8Client.Server = _remoteDesktopSettings.Host.Trim();

        if (_remoteDesktopSettings.UseIdCard)
        {
            if (_remoteDesktopSettings.IdCardGuid != Guid.Empty)
            {
                foreach (IdCardNode treeNode in _idCards.Nodes)
                {
                    if (treeNode.GetCard().ID == _remoteDesktopSettings.IdCardGuid)
                    {
                        Rdp8Client.UserName = treeNode.GetCard().User.Trim();
                        if (treeNode.GetCard().Password != string.Empty)
                        {
                            password = PasswordCipher.Decrypt(treeNode.GetCard().Password);
                        }
                        Rdp8Client.AdvancedSettings9.ClearTextPassword = password;
                        break;
                    }
                }
            }
        }
        else
        {
            if (_remoteDesktopSettings.User != null)
            {
                Rdp8Client.UserName = _remoteDesktopSettings.User.Trim();
            }
            if (_remoteDesktopSettings.Password != string.Empty)
            {
                password = PasswordCipher.Decrypt(_remoteDesktopSettings.Password);
            }
            Rdp8Client.AdvancedSettings9.ClearTextPassword = password;
        }

        if (_remoteDesktopSettings.Domain != null)
        {
            Rdp8Client.Domain = _remoteDesktopSettings.Domain.Trim();
        }

        Rdp8Client.AdvancedSettings9.RDPPort = _remoteDesktopSettings.Port;
        Rdp8Client.SecuredSettings3.AudioRedirectionMode = Convert.ToInt32(_remoteDesktopSettings.AudioSetting);
        Rdp8Client.SecuredSettings3.KeyboardHookMode = Convert.ToInt32(_remoteDesktopSettings.KeyboardSetting);
        Rdp8Client.AdvancedSettings9.RedirectDrives = _remoteDesktopSettings.RedirectDisks;
        Rdp8Client.AdvancedSettings9.RedirectPorts = _remoteDesktopSettings.RedirectPorts;
        Rdp8Client.AdvancedSettings9.RedirectPrinters = _remoteDesktopSettings.RedirectPrinters;
        Rdp8Client.AdvancedSettings9.RedirectSmartCards = _remoteDesktopSettings.RedirectSmartCard;
        Rdp8Client.AdvancedSettings9.SmartSizing = _remoteDesktopSettings.SmartSize;
        Rdp8Client.AdvancedSettings9.allowBackgroundInput = 1;
        Rdp8Client.AdvancedSettings9.PinConnectionBar = true;
        Rdp8Client.AdvancedSettings9.DisplayConnectionBar = true;
        Rdp8Client.AdvancedSettings9.ContainerHandledFullScreen = 1;
        Rdp8Client.ConnectingText = ResourceStrings.LoadString(2016614708) +
                                    _remoteDesktopSettings.Text + ResourceStrings.LoadString(2016614879);
        Rdp8Client.DisconnectedText =
            ResourceStrings.LoadString(2016614869) + _remoteDesktopSettings.Text;

        int performanceFlags = 0;

        if (!_remoteDesktopSettings.AllowWallpaper)
        {
            performanceFlags += 1;
        }
        if (!_remoteDesktopSettings.AllowContents)
        {
            performanceFlags += 2;
        }
        if (!_remoteDesktopSettings.AllowAnimation)
        {
            performanceFlags += 4;
        }
        if (!_remoteDesktopSettings.AllowThemes)
        {
            performanceFlags += 8;
        }

        // These three values go through the AdvancedSettings8 interface of the version-8 client.
        Rdp8Client.AdvancedSettings8.PerformanceFlags = performanceFlags;
        Rdp8Client.AdvancedSettings8.AuthenticationLevel = _remoteDesktopSettings.AuthenticationLevel;
        Rdp8Client.AdvancedSettings8.EnableCredSspSupport = _remoteDesktopSettings.EnableCredSspSupport;

        if (_remoteDesktopSettings.GatewayUsage == 0 && _remoteDesktopSettings.GatewayBypass)
        {
            // This assignment alone uses TransportSettings; the sibling cases use
            // TransportSettings3.
            Rdp8Client.TransportSettings.GatewayUsageMethod = 4u;
        }
        if (_remoteDesktopSettings.GatewayUsage == 0 && !_remoteDesktopSettings.GatewayBypass)
        {
            Rdp8Client.TransportSettings3.GatewayUsageMethod = 0u;
        }
        if (_remoteDesktopSettings.GatewayUsage == 8 && _remoteDesktopSettings.GatewayBypass)
        {
            Rdp8Client.TransportSettings3.GatewayUsageMethod = 2u;
        }
        if (_remoteDesktopSettings.GatewayUsage == 8 && !_remoteDesktopSettings.GatewayBypass)
        {
            Rdp8Client.TransportSettings3.GatewayUsageMethod = 1u;
        }
        Rdp8Client.TransportSettings3.GatewayCredsSource = 0u;
        Rdp8Client.TransportSettings3.GatewayHostname = _remoteDesktopSettings.GatewayServer;
        Rdp8Client.TransportSettings3.GatewayDomain = _remoteDesktopSettings.GatewayDomain;
        Rdp8Client.TransportSettings3.GatewayProfileUsageMethod = 1u;
        if (_remoteDesktopSettings.GatewayUseConnectionLogin)
        {
            Rdp8Client.TransportSettings3.GatewayUsername = Rdp8Client.UserName;
            if (password != string.Empty)
            {
                Rdp8Client.TransportSettings3.GatewayPassword = password;
            }
            Rdp8Client.TransportSettings3.GatewayDomain = Rdp8Client.Domain;
        }
        else if (_remoteDesktopSettings.GatewayUseIdCard)
        {
            if (_remoteDesktopSettings.GatewayIdCardGuid != Guid.Empty)
            {
                foreach (IdCardNode treeNode in _idCards.Nodes)
                {
                    if (treeNode.GetCard().ID == _remoteDesktopSettings.GatewayIdCardGuid)
                    {
                        Rdp8Client.TransportSettings3.GatewayUsername = treeNode.GetCard().User.Trim();
                        if (treeNode.GetCard().Password != string.Empty)
                        {
                            Rdp8Client.TransportSettings3.GatewayPassword = PasswordCipher.Decrypt(treeNode.GetCard().Password);
                        }
                        break;
                    }
                }
            }
        }
        else
        {
            Rdp8Client.TransportSettings3.GatewayUsername = _remoteDesktopSettings.GatewayUser;
            if (_remoteDesktopSettings.GatewayPassword != string.Empty)
            {
                Rdp8Client.TransportSettings3.GatewayPassword = PasswordCipher.Decrypt(_remoteDesktopSettings.GatewayPassword);
            }
        }

        if (!_remoteDesktopSettings.AutoExpand)
        {
            Rdp8Client.DesktopHeight = _remoteDesktopSettings.DisplayHeight;
            Rdp8Client.DesktopWidth = _remoteDesktopSettings.DisplayWidth;
        }
        else
        {
            Rdp8Client.DesktopHeight = Rdp8Client.Height;
            Rdp8Client.DesktopWidth = Rdp8Client.Width;
        }
    }

    /// <summary>
    /// Forwards the client's login-complete event as the LoggedIn status.
    /// </summary>
    private void AxRdpClientLoginComplete(object sender, EventArgs e)
    {
        OnStatusChanged(IconStyle.LoggedIn);
    }

    /// <summary>
    /// Hides the error box and detaches the context menu while connecting. The menu item is
    /// disabled, so no connect or disconnect click can arrive until AxRdpClientConnected or
    /// AxRdpClientDisconnected re-enables it.
    /// </summary>
    private void AxRdpClientConnecting(object sender, EventArgs e)
    {
        DisconnectedLabel.SendToBack();
        DisconnectedLabel.Visible = false;
        ContextMenuStrip = null;
        ActiveConnectionMenuItem.Enabled = false;
        OnStatusChanged(IconStyle.Connecting);
    }

    /// <summary>
    /// Changing the item text away from the disconnected-state string is what makes
    /// RdpClientContextMenuClickConnectMenu call Disconnect on the next click.
    /// </summary>
    private void AxRdpClientConnected(object sender, EventArgs e)
    {
        ActiveConnectionMenuItem.Enabled = true;
        ActiveConnectionMenuItem.Text = ResourceStrings.LoadString(2016614908);
        ActiveConnectionMenuItem.Image = ImageResources.ConnectedMenuRemoteDesktopConnectionImage();
        OnStatusChanged(IconStyle.Connected);
    }

    /// <summary>
    /// Restores the context menu and resets the item to the disconnected text and image, so the
    /// next click calls Connect. It always ends by raising Disconnected.
    /// </summary>
    private void AxRdpClientDisconnected(object sender, IMsTscAxEvents_OnDisconnectedEvent e)
    {
        ContextMenuStrip = contextMenu;
        // Disconnect reasons 1 and 2 skip the error box. Every other reason shows the client's own
        // description of the reason and its extended reason, both cast to uint.
        if (e.discReason != 1 && e.discReason != 2)
        {
            switch (AppPaths.RemoteDesktopVersion())
            {
                case 5:
                    if (Rdp5Client != null)
                    {
                        DisconnectedLabel.Text = Rdp5Client.GetErrorDescription((uint) e.discReason,
                            (uint) Rdp5Client.ExtendedDisconnectReason);
                    }
                    break;
                case 6:
                    if (Rdp6Client != null)
                    {
                        DisconnectedLabel.Text = Rdp6Client.GetErrorDescription((uint) e.discReason,
                            (uint) Rdp6Client.ExtendedDisconnectReason);
                    }
                    break;
                case 7:
                    if (Rdp7Client != null)
                    {
                        DisconnectedLabel.Text = Rdp7Client.GetErrorDescription((uint) e.discReason,
                            (uint) Rdp7Client.ExtendedDisconnectReason);
                    }
                    break;
                case 8:
                    if (Rdp8Client != null)
                    {
                        DisconnectedLabel.Text = Rdp8Client.GetErrorDescription((uint) e.discReason,
                            (uint) Rdp8Client.ExtendedDisconnectReason);
                    }
                    break;
            }
            // The error box and _parentPanel are siblings in this control, so BringToFront lifts
            // the box above the hosted client.
            DisconnectedLabel.BringToFront();
            DisconnectedLabel.Visible = true;
        }

        ActiveConnectionMenuItem.Text = ResourceStrings.LoadString(2016612816);
        ActiveConnectionMenuItem.Image = ImageResources.DisconnectedMenuRemoteDesktopConnectionImage();
        ActiveConnectionMenuItem.Enabled = true;
        OnStatusChanged(IconStyle.Disconnected);
    }

    /// <summary>
    /// Leaving the control disables the panel that holds the client, matching its disabled state
    /// from InitializeComponent. Mouse enter or click re-enables it.
    /// </summary>
    private void RemoteDesktopLeave(object sender, EventArgs e)
    {
        _parentPanel.Enabled = false;
    }

    /// <summary>
    /// Connecting is deferred to the first timer tick instead of happening in the constructor. No
    /// Interval is set in InitializeComponent, so the Timer's default interval applies.
    /// </summary>
    private void RemoteDesktopLoad(object sender, EventArgs e)
    {
        _connectionTimer.Enabled = true;
    }

    /// <summary>
    /// The timer is disabled first, so it connects only once per Load. Focus is requested right
    /// after Connect starts.
    /// </summary>
    private void ConnectionTimerTick(object sender, EventArgs e)
    {
        _connectionTimer.Enabled = false;
        Connect();
        SetFocus();
    }

    /// <summary>
    /// The menu item's text doubles as the connection state. If it equals the disconnected-state
    /// resource string, the click connects; any other text disconnects.
    /// </summary>
    private void RdpClientContextMenuClickConnectMenu(object sender, EventArgs e)
    {
        if (ActiveConnectionMenuItem.Text == ResourceStrings.LoadString(2016612816))
        {
            Connect();
        }
        else
        {
            Disconnect();
        }
    }

    /// <summary>
    /// Enables the panel, then raises and focuses the client for the current version. A version
    /// outside 5 to 8 only enables the panel.
    /// </summary>
    private void RemoteDesktopMouseClick(object sender, MouseEventArgs e)
    {
        _parentPanel.Enabled = true;
        switch (AppPaths.RemoteDesktopVersion())
        {
            case 5:
                Rdp5Client.BringToFront();
                Rdp5Client.Focus();
                break;
            case 6:
                Rdp6Client.BringToFront();
                Rdp6Client.Focus();
                break;
            case 7:
                Rdp7Client.BringToFront();
                Rdp7Client.Focus();
                break;
            case 8:
                Rdp8Client.BringToFront();
                Rdp8Client.Focus();
                break;
        }
    }

    /// <summary>
    /// The Close menu item has no local effect; it only raises the command event for subscribers.
    /// </summary>
    private void RdpClient_CloseMenu(object sender, EventArgs e)
    {
        OnCommandRequested(e);
    }

    /// <summary>
    /// Same steps as a mouse click: the panel is enabled and the client raised and focused as soon
    /// as the pointer enters the control.
    /// </summary>
    private void RemoteDesktopMouseEnter(object sender, EventArgs e)
    {
        _parentPanel.Enabled = true;
        switch (AppPaths.RemoteDesktopVersion())
        {
            case 5:
                Rdp5Client.BringToFront();
                Rdp5Client.Focus();
                break;
            case 6:
                Rdp6Client.BringToFront();
                Rdp6Client.Focus();
                break;
            case 7:
                Rdp7Client.BringToFront();
                Rdp7Client.Focus();
                break;
            case 8:
                Rdp8Client.BringToFront();
                Rdp8Client.Focus();
                break;
        }
    }

    private void RemoteDesktopMouseDown(object sender, MouseEventArgs e)
    {
    }

    private void ParentPanelEnabledChanged(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Opening the context menu disables the panel, so the client does not take input while the
    /// menu is shown.
    /// </summary>
    private void ContextMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
    {
        _parentPanel.Enabled = false;
    }

    private void ParentPanelPaint(object sender, PaintEventArgs e)
    {
    }

    /// <summary>
    /// RemoteClientComponents owns the timer and the context menu, so disposing it frees both. The
    /// RDP clients are not in that container; RemoteDesktopControlRemoved disposes them.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (RemoteClientComponents != null))
        {
            RemoteClientComponents.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the inner panel (starting disabled), the one-shot connection timer, the context menu
    /// with connect and close items separated by a line, and the red read-only error box (starting
    /// hidden). It then wires the control's Load, Leave, mouse and ControlRemoved handlers.
    /// </summary>
    private void InitializeComponent()
    {
        RemoteClientComponents = new System.ComponentModel.Container();
        _parentPanel = new Panel();
        _connectionTimer = new Timer(RemoteClientComponents);
        contextMenu = new ContextMenuStrip(RemoteClientComponents);
        ActiveConnectionMenuItem = new ToolStripMenuItem();
        _contextMenuSeparator = new ToolStripSeparator();
        CloseMenuItem = new ToolStripMenuItem();
        DisconnectedLabel = new ComponentFactory.Krypton.Toolkit.KryptonRichTextBox();
        contextMenu.SuspendLayout();
        SuspendLayout();
        _parentPanel.Anchor =
            AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _parentPanel.AutoSize = true;
        _parentPanel.BackColor = Color.Transparent;
        _parentPanel.Enabled = false;
        _parentPanel.ForeColor = Color.Transparent;
        _parentPanel.Location = new Point(-1, -1);
        _parentPanel.Margin = new System.Windows.Forms.Padding(0);
        _parentPanel.Name = ResourceStrings.LoadString(2016614795);
        _parentPanel.Size = new Size(501, 463);
        _parentPanel.TabIndex = 5;
        _parentPanel.Paint += ParentPanelPaint;
        _parentPanel.EnabledChanged += ParentPanelEnabledChanged;
        _connectionTimer.Tick += ConnectionTimerTick;
        contextMenu.Font = new Font(ResourceStrings.LoadString(2016610866), 9F);
        contextMenu.Items.AddRange(new ToolStripItem[] { ActiveConnectionMenuItem, _contextMenuSeparator, CloseMenuItem });
        contextMenu.Name = ResourceStrings.LoadString(2016614803);
        contextMenu.Size = new Size(120, 54);
        contextMenu.Opening += ContextMenuOpening;
        ActiveConnectionMenuItem.Image = ImageResources.DisconnectedMenuRemoteDesktopConnectionImage();
        ActiveConnectionMenuItem.Name = ResourceStrings.LoadString(2016614843);
        ActiveConnectionMenuItem.Size = new Size(119, 22);
        ActiveConnectionMenuItem.Text = ResourceStrings.LoadString(2016612816);
        ActiveConnectionMenuItem.Click += RdpClientContextMenuClickConnectMenu;
        _contextMenuSeparator.Name = ResourceStrings.LoadString(2016610948);
        _contextMenuSeparator.Size = new Size(116, 6);
        CloseMenuItem.Image = ImageResources.ClosedProgramImage();
        CloseMenuItem.Name = ResourceStrings.LoadString(2016614494);
        CloseMenuItem.Size = new Size(119, 22);
        CloseMenuItem.Text = ResourceStrings.LoadString(2016615843);
        CloseMenuItem.Click += RdpClient_CloseMenu;
        DisconnectedLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        DisconnectedLabel.Location = new Point(151, 361);
        DisconnectedLabel.Name = ResourceStrings.LoadString(2016614497);
        DisconnectedLabel.ReadOnly = true;
        DisconnectedLabel.Size = new Size(330, 85);
        DisconnectedLabel.StateCommon.Back.Color1 = Color.FromArgb(255, 227, 227);
        DisconnectedLabel.StateCommon.Border.Color1 = Color.FromArgb(221, 0, 0);
        DisconnectedLabel.StateCommon.Border.Color2 = Color.FromArgb(221, 0, 0);
        DisconnectedLabel.StateCommon.Border.DrawBorders = ComponentFactory.Krypton.Toolkit.PaletteDrawBorders.All;
        DisconnectedLabel.StateCommon.Border.ImageStyle = ComponentFactory.Krypton.Toolkit.PaletteImageStyle.Inherit;
        DisconnectedLabel.StateCommon.Border.Rounding = 2;
        DisconnectedLabel.StateCommon.Border.Width = 2;
        DisconnectedLabel.StateCommon.Content.Color1 = Color.FromArgb(157, 0, 51);
        DisconnectedLabel.TabIndex = 0;
        DisconnectedLabel.Text = string.Empty;
        DisconnectedLabel.Visible = false;
        AutoScaleMode = AutoScaleMode.None;
        ContextMenuStrip = contextMenu;
        Controls.Add(_parentPanel);
        Controls.Add(DisconnectedLabel);
        Name = ResourceStrings.LoadString(2016614414);
        Size = new Size(499, 461);
        Load += RemoteDesktopLoad;
        Leave += RemoteDesktopLeave;
        MouseClick += RemoteDesktopMouseClick;
        MouseDown += RemoteDesktopMouseDown;
        ControlRemoved += RemoteDesktopControlRemoved;
        MouseEnter += RemoteDesktopMouseEnter;
        contextMenu.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    #region Variables

    /// <summary>
    /// At most one of these four is non-null at a time: the one whose number matches the current
    /// version. Teardown sets it back to null.
    /// </summary>
    public AxMsRdpClient5 Rdp5Client;
    public AxMsRdpClient6 Rdp6Client;
    public AxMsRdpClient7 Rdp7Client;
    public AxMsRdpClient8NotSafeForScripting Rdp8Client;
    /// <summary>
    /// Container passed to the timer and context menu constructors so Dispose can release them
    /// together.
    /// </summary>
    private System.ComponentModel.IContainer RemoteClientComponents;
    /// <summary>
    /// Holds the RDP client docked to fill it. Its Enabled flag is toggled by mouse, leave and menu
    /// events to gate input to the session.
    /// </summary>
    private Panel _parentPanel;
    private Timer _connectionTimer;
    /// <summary>
    /// Its Text is compared against a resource string to choose between connect and disconnect, so
    /// the connect, disconnect and designer code must keep using the same strings.
    /// </summary>
    private ToolStripMenuItem ActiveConnectionMenuItem;
    private ToolStripMenuItem CloseMenuItem;

    #endregion

    #region Constructor

    /// <summary>
    /// The call order matters: InitializeComponent must create _parentPanel before
    /// SetRemoteDesktopSettings adds the client to it.
    /// </summary>
    public RemoteDesktopControl(RDO.Data.Types.RemoteDesktop remoteDesktopSettings, IdCardsNode idCards)
    {
        InitializeComponent();

        SetRemoteDesktopSettings(remoteDesktopSettings, idCards);
    }

    #endregion

    #region Controls

    private ToolStripSeparator _contextMenuSeparator;

    /// <summary>
    /// Public menu attached as this control's ContextMenuStrip. It is detached while connecting and
    /// reattached on disconnect.
    /// </summary>
    public ContextMenuStrip contextMenu;

    /// <summary>
    /// A read-only rich text box used as the error label. It is shown over the client with the
    /// client's error description after an unexpected disconnect.
    /// </summary>
    private ComponentFactory.Krypton.Toolkit.KryptonRichTextBox DisconnectedLabel;

    #endregion
}
