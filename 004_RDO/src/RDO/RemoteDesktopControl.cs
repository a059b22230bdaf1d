/*
 * Hosts one remote desktop session inside a WinForms user control, built on one of four remote
 * desktop ActiveX client versions. The constructor creates the client for the version in
 * Data.InternalSettings.RDPVersion and attaches four session event handlers to it. Connecting
 * always runs the matching SynchronizeWithRdpClient method first, which copies the RemoteDesktop
 * settings and credentials (looked up by GUID under the id card tree when asked) onto the client.
 * Session events then drive the context menu, the error box and the IconChanged colour. A one-shot
 * timer started on Load makes the first connect, and mouse, focus and menu events switch the
 * client panel's Enabled state on and off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ComponentFactory.Krypton.Navigator;
using ComponentFactory.Krypton.Toolkit;
using ComponentFactory.Krypton.Workspace;
using AxMSTSCLib;
using RDO.Data.TreeNodes;
using RDO.Data.Types;

namespace RDO
{
    /// <summary>
    /// Every version-specific method switches on the same RDPVersion setting and touches only the
    /// matching RdpClient field. The four public client fields therefore act as one slot: at most
    /// one of them is non-null, and the rest of the control treats that one as the session.
    /// </summary>
    public class RemoteDesktopControl : UserControl
    {
        /// <summary>
        /// Reported through IconChanged as the session moves on: Yellow on connecting, Blue on
        /// connected, Green on login complete and Red on disconnected.
        /// </summary>
        public enum IconColor
        {
            Red,
            Yellow,
            Blue,
            Green
        }

        /// <summary>
        /// Raised only from ChangeIcon, with this control as sender and the new colour.
        /// </summary>
        public delegate void IconChangedDelegate(object sender, IconColor Icon);
        public event IconChangedDelegate IconChanged;
        /// <summary>
        /// Raised only from CloseWindow, which the Close item of the context menu calls. The
        /// control does not close or dispose itself; the handler has to do that.
        /// </summary>
        public delegate void CloseWindowDelegate(object sender, EventArgs e);
        public event CloseWindowDelegate WindowClosed;
        /// <summary>
        /// The field initializer is replaced by the constructor argument. Every synchronize reads
        /// its settings from here, so values changed on it before a connect take effect at that
        /// connect.
        /// </summary>
        private RemoteDesktop remoteDesktopInfo = new RemoteDesktop();
        /// <summary>
        /// Root of the id card tree. Its direct Nodes are searched by GUID whenever a connection or
        /// gateway login uses an id card. Each node is cast to IdCardTreeNode by the foreach.
        /// </summary>
        private IdCardsTreeNode _IDRoot = new IdCardsTreeNode();

        /// <summary>
        /// InitializeComponent has to run first, because the new client is added to
        /// RDClientContainer, which it creates. Only the case that matches RDPVersion creates a
        /// client. Any other value creates none, so every field stays null, and the null-checked
        /// connect, disconnect and focus paths then do nothing.
        /// </summary>
        public RemoteDesktopControl(RemoteDesktop RemoteDesktopInfo, IdCardsTreeNode IDRoot)
        {
            InitializeComponent();
            remoteDesktopInfo = RemoteDesktopInfo;
            _IDRoot = IDRoot;
            // All four cases run the same steps on a different client type. The four handlers
            // attached here must match the four that RDP_ControlRemoved detaches, or a disposed
            // client would keep references to this control.
            switch (Data.InternalSettings.RDPVersion)
            {
                case 5:
                    {
                        // With Dock set to Fill the client takes the whole container panel, so its
                        // Width and Height follow the panel. AutoExpand reads those sizes.
                        RdpClient5 = new AxMsRdpClient5();
                        RDClientContainer.Controls.Add(RdpClient5);
                        RdpClient5.Enabled = true;
                        RdpClient5.Name = "RdpClient5";
                        RdpClient5.Dock = DockStyle.Fill;
                        RdpClient5.OnConnected += RdpClient_OnConnected;
                        RdpClient5.OnDisconnected += RdpClient_OnDisconnected;
                        RdpClient5.OnLoginComplete += RdpClient_OnLoginComplete;
                        RdpClient5.OnConnecting += RdpClient_OnConnecting;
                        break;
                    }

                case 6:
                    {
                        RdpClient6 = new AxMsRdpClient6();
                        RDClientContainer.Controls.Add(RdpClient6);
                        RdpClient6.Enabled = true;
                        RdpClient6.Name = "RdpClient6";
                        RdpClient6.Dock = DockStyle.Fill;
                        RdpClient6.OnConnected += RdpClient_OnConnected;
                        RdpClient6.OnDisconnected += RdpClient_OnDisconnected;
                        RdpClient6.OnLoginComplete += RdpClient_OnLoginComplete;
                        RdpClient6.OnConnecting += RdpClient_OnConnecting;
                        break;
                    }

                case 7:
                    {
                        RdpClient7 = new AxMsRdpClient7();
                        RDClientContainer.Controls.Add(RdpClient7);
                        RdpClient7.Enabled = true;
                        RdpClient7.Name = "RdpClient7";
                        RdpClient7.Dock = DockStyle.Fill;
                        RdpClient7.OnConnected += RdpClient_OnConnected;
                        RdpClient7.OnDisconnected += RdpClient_OnDisconnected;
                        RdpClient7.OnLoginComplete += RdpClient_OnLoginComplete;
                        RdpClient7.OnConnecting += RdpClient_OnConnecting;
                        break;
                    }
                case 8:
                    {
                        // Version 8 uses the AxMsRdpClient8NotSafeForScripting wrapper type, not a
                        // plain AxMsRdpClient8.
                        RdpClient8 = new AxMsRdpClient8NotSafeForScripting();
                        RDClientContainer.Controls.Add(RdpClient8);
                        RdpClient8.Enabled = true;
                        RdpClient8.Name = "RdpClient8";
                        RdpClient8.Dock = DockStyle.Fill;
                        RdpClient8.OnConnected += RdpClient_OnConnected;
                        RdpClient8.OnDisconnected += RdpClient_OnDisconnected;
                        RdpClient8.OnLoginComplete += RdpClient_OnLoginComplete;
                        RdpClient8.OnConnecting += RdpClient_OnConnecting;
                        break;
                    }
            }
        }

        /// <summary>
        /// Wired to this control's ControlRemoved event, so it runs whenever any child control is
        /// removed. It checks all four fields, whatever RDPVersion says. Each client it finds has
        /// its handlers detached, is removed, disposed and set to null. Afterwards connect,
        /// disconnect and focus do nothing because of their null checks. The fullscreen,
        /// mouse-click and mouse-enter handlers dereference the field without a check, so they
        /// expect it to be set.
        /// </summary>
        private void RDP_ControlRemoved(object sender, ControlEventArgs e)
        {
            if (RdpClient5 != null)
            {
                RdpClient5.OnLoginComplete -= RdpClient_OnLoginComplete;
                RdpClient5.OnConnecting -= RdpClient_OnConnecting;
                RdpClient5.OnConnected -= RdpClient_OnConnected;
                RdpClient5.OnDisconnected -= RdpClient_OnDisconnected;
                this.Controls.Remove(RdpClient5);
                // Dispose comes after the handlers are detached and the client is removed, and the
                // field is cleared last so later null checks see the client as gone.
                RdpClient5.Dispose();
                RdpClient5 = null;
            }

            if (RdpClient6 != null)
            {
                RdpClient6.OnLoginComplete -= RdpClient_OnLoginComplete;
                RdpClient6.OnConnecting -= RdpClient_OnConnecting;
                RdpClient6.OnConnected -= RdpClient_OnConnected;
                RdpClient6.OnDisconnected -= RdpClient_OnDisconnected;
                this.Controls.Remove(RdpClient6);
                RdpClient6.Dispose();
                RdpClient6 = null;
            }

            if (RdpClient7 != null)
            {
                RdpClient7.OnLoginComplete -= RdpClient_OnLoginComplete;
                RdpClient7.OnConnecting -= RdpClient_OnConnecting;
                RdpClient7.OnConnected -= RdpClient_OnConnected;
                RdpClient7.OnDisconnected -= RdpClient_OnDisconnected;
                this.Controls.Remove(RdpClient7);
                RdpClient7.Dispose();
                RdpClient7 = null;
            }

            if (RdpClient8 != null)
            {
                RdpClient8.OnLoginComplete -= RdpClient_OnLoginComplete;
                RdpClient8.OnConnecting -= RdpClient_OnConnecting;
                RdpClient8.OnConnected -= RdpClient_OnConnected;
                RdpClient8.OnDisconnected -= RdpClient_OnDisconnected;
                this.Controls.Remove(RdpClient8);
                RdpClient8.Dispose();
                RdpClient8 = null;
            }
        }

        /// <summary>
        /// Disconnects only the client that matches the current RDPVersion. A null field, or a
        /// version outside 5 to 8, does nothing. The return in the first three cases and the break
        /// in case 8 both end the method in the same way.
        /// </summary>
        private void DisconnectRdpClient()
        {
            switch (Data.InternalSettings.RDPVersion)
            {
                case 5:
                    {
                        if (RdpClient5 != null)
                        {
                            RdpClient5.Disconnect();
                            return;
                        }

                        break;
                    }
                case 6:
                    {
                        if (RdpClient6 != null)
                        {
                            RdpClient6.Disconnect();
                            return;
                        }

                        break;
                    }

                case 7:
                    {
                        if (RdpClient7 != null)
                        {
                            RdpClient7.Disconnect();
                            return;
                        }

                        break;
                    }
                case 8:
                    {
                        if (RdpClient8 != null)
                        {
                            RdpClient8.Disconnect();
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Synchronize must come before Connect so the client starts the session with the current
        /// RemoteDesktop settings and credentials and not with values left from an earlier connect.
        /// A null field skips both steps.
        /// </summary>
        private void ConnectRdpClient()
        {
            switch (Data.InternalSettings.RDPVersion)
            {
                case 5:
                    {
                        if (RdpClient5 == null)
                        {
                            break;
                        }

                        SynchronizeWithRdpClient5();
                        RdpClient5.Connect();
                        break;
                    }

                case 6:
                    {
                        if (RdpClient6 == null)
                        {
                            break;
                        }

                        SynchronizeWithRdpClient6();
                        RdpClient6.Connect();
                        break;
                    }

                case 7:
                    {
                        if (RdpClient7 == null)
                        {
                            break;
                        }

                        SynchronizeWithRdpClient7();
                        RdpClient7.Connect();
                        break;
                    }
                case 8:
                    {
                        if (RdpClient8 == null)
                        {
                            break;
                        }

                        SynchronizeWithRdpClient8();
                        RdpClient8.Connect();
                        break;
                    }
            }
        }

        /// <summary>
        /// Any exception thrown by Focus is swallowed, so the connect paths that call this straight
        /// after Connect never fail because of focus. A null field skips the call.
        /// </summary>
        private void FocusRdpClient()
        {
            switch (Data.InternalSettings.RDPVersion)
            {
                case 5:
                    {
                        if (RdpClient5 == null)
                        {
                            break;
                        }

                        try
                        {
                            RdpClient5.Focus();
                        }
                        catch
                        {
                        }

                        break;
                    }

                case 6:
                    {
                        if (RdpClient6 == null)
                        {
                            break;
                        }

                        try
                        {
                            RdpClient6.Focus();
                        }
                        catch
                        {
                        }

                        break;
                    }

                case 7:
                    {
                        if (RdpClient7 == null)
                        {
                            break;
                        }

                        try
                        {
                            RdpClient7.Focus();
                        }
                        catch
                        {
                        }

                        break;
                    }
                case 8:
                    {
                        if (RdpClient8 == null)
                        {
                            break;
                        }

                        try
                        {
                            RdpClient8.Focus();
                        }
                        catch
                        {
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Copies the settings onto a version 5 client through AdvancedSettings6 and
        /// SecuredSettings2. It also sets this control's Text. Clients 6 to 8 repeat the same
        /// sequence and add further settings.
        /// </summary>
        private void SynchronizeWithRdpClient5()
        {
            if (RdpClient5 == null)
            {
                return;
            }

            Text = remoteDesktopInfo.Text;
            RdpClient5.AdvancedSettings6.BitmapPersistence = Convert.ToInt32(remoteDesktopInfo.BitmapCaching);
            RdpClient5.ColorDepth = remoteDesktopInfo.ColorDepth;
            RdpClient5.FullScreenTitle = remoteDesktopInfo.Text + " - " + remoteDesktopInfo.Host;
            RdpClient5.AdvancedSettings6.ConnectToServerConsole = remoteDesktopInfo.ConnectToConsole;
            RdpClient5.Server = remoteDesktopInfo.Host.Trim();
            // With UseIdCard, the credentials come from the first direct child of _IDRoot whose ID
            // equals IdCardGuid, and the loop stops at that match. An empty GUID, or no matching
            // card, leaves UserName and the password as the client already held them.
            if (remoteDesktopInfo.UseIdCard)
            {
                if (!remoteDesktopInfo.IdCardGuid.Equals(Guid.Empty))
                {
                    foreach (IdCardTreeNode idCard in _IDRoot.Nodes)
                    {
                        if (!idCard.IdCardInfo.ID.Equals(remoteDesktopInfo.IdCardGuid))
                        {
                            continue;
                        }

                        RdpClient5.UserName = idCard.IdCardInfo.User.Trim();
                        // A stored password is decrypted only when it is non-empty. With an empty
                        // one, ClearTextPassword is not assigned at all, so any value set by an
                        // earlier connect stays.
                        if (idCard.IdCardInfo.Password != "")
                        {
                            RdpClient5.AdvancedSettings6.ClearTextPassword = Data.Cryptography.Decrypt(idCard.IdCardInfo.Password);
                        }

                        break;
                    }
                }
            }
            else
            {
                // A null User or Domain is skipped rather than trimmed, and leaves the client's
                // previous value in place.
                if (remoteDesktopInfo.User is object)
                {
                    RdpClient5.UserName = remoteDesktopInfo.User.Trim();
                }

                if (remoteDesktopInfo.Password != "")
                {
                    RdpClient5.AdvancedSettings6.ClearTextPassword = Data.Cryptography.Decrypt(remoteDesktopInfo.Password);
                }
            }

            if (remoteDesktopInfo.Domain is object)
            {
                RdpClient5.Domain = remoteDesktopInfo.Domain.Trim();
            }

            RdpClient5.AdvancedSettings6.RDPPort = remoteDesktopInfo.Port;
            RdpClient5.SecuredSettings2.AudioRedirectionMode = Convert.ToInt32(remoteDesktopInfo.AudioSetting);
            RdpClient5.SecuredSettings2.KeyboardHookMode = Convert.ToInt32(remoteDesktopInfo.KeyboardSetting);
            RdpClient5.AdvancedSettings6.RedirectDrives = remoteDesktopInfo.RedirectDisks;
            RdpClient5.AdvancedSettings6.RedirectPorts = remoteDesktopInfo.RedirectPorts;
            RdpClient5.AdvancedSettings6.RedirectPrinters = remoteDesktopInfo.RedirectPrinters;
            RdpClient5.AdvancedSettings6.RedirectSmartCards = remoteDesktopInfo.RedirectSmartCard;
            RdpClient5.AdvancedSettings6.SmartSizing = remoteDesktopInfo.SmartSize;
            // These four values are the same on every connect and do not depend on the settings.
            // Client 5 and client 6 use ContainerHandledFullScreen 0, clients 7 and 8 use 1.
            RdpClient5.AdvancedSettings6.allowBackgroundInput = 1;
            RdpClient5.AdvancedSettings6.PinConnectionBar = true;
            RdpClient5.AdvancedSettings6.DisplayConnectionBar = true;
            RdpClient5.AdvancedSettings6.ContainerHandledFullScreen = 0;
            RdpClient5.ConnectingText = "Connecting to " + remoteDesktopInfo.Text + "...";
            RdpClient5.DisconnectedText = "Disconnected from " + remoteDesktopInfo.Text;
            // Each disallowed feature adds a different power of two once, so the sum equals a
            // bitwise OR and stays between 0 and 15. Example: wallpaper and themes disallowed,
            // contents and animation allowed gives 1 + 8 = 9.
            var performanceFlags = 0;
            if (!remoteDesktopInfo.AllowWallpaper)
            {
                performanceFlags += 1;
            }

            if (!remoteDesktopInfo.AllowContents)
            {
                performanceFlags += 2;
            }

            if (!remoteDesktopInfo.AllowAnimation)
            {
                performanceFlags += 4;
            }

            if (!remoteDesktopInfo.AllowThemes)
            {
                performanceFlags += 8;
            }

            RdpClient5.AdvancedSettings6.PerformanceFlags = performanceFlags;
            RdpClient5.AdvancedSettings6.AuthenticationLevel = remoteDesktopInfo.AuthenticationLevel;
            // Without AutoExpand, the stored DisplayHeight and DisplayWidth are used. With it, the
            // client's own size at synchronize time is used, for example an 800 by 600 client
            // gives an 800 by 600 desktop. Later resizes don't change it until the next connect.
            if (!remoteDesktopInfo.AutoExpand)
            {
                RdpClient5.DesktopHeight = remoteDesktopInfo.DisplayHeight;
                RdpClient5.DesktopWidth = remoteDesktopInfo.DisplayWidth;
            }
            else
            {
                RdpClient5.DesktopHeight = RdpClient5.Height;
                RdpClient5.DesktopWidth = RdpClient5.Width;
            }
        }

        /// <summary>
        /// Same order as client 5, through AdvancedSettings7. ConnectToConsole also sets
        /// ConnectToAdministerServer, and EnableCredSspSupport is copied too.
        /// </summary>
        private void SynchronizeWithRdpClient6()
        {
            if (RdpClient6 == null)
            {
                return;
            }

            Text = remoteDesktopInfo.Text;
            RdpClient6.AdvancedSettings7.BitmapPersistence = Convert.ToInt32(remoteDesktopInfo.BitmapCaching);
            RdpClient6.ColorDepth = remoteDesktopInfo.ColorDepth;
            RdpClient6.FullScreenTitle = remoteDesktopInfo.Text + " - " + remoteDesktopInfo.Host;
            RdpClient6.AdvancedSettings7.ConnectToServerConsole = remoteDesktopInfo.ConnectToConsole;
            RdpClient6.AdvancedSettings7.ConnectToAdministerServer = remoteDesktopInfo.ConnectToConsole;
            RdpClient6.Server = remoteDesktopInfo.Host.Trim();
            if (remoteDesktopInfo.UseIdCard)
            {
                // For a Guid, != and !Equals give the same result, so this test means the same as
                // in the other three synchronize methods.
                if (remoteDesktopInfo.IdCardGuid != Guid.Empty)
                {
                    foreach (IdCardTreeNode idCard in _IDRoot.Nodes)
                    {
                        if (!idCard.IdCardInfo.ID.Equals(remoteDesktopInfo.IdCardGuid))
                        {
                            continue;
                        }

                        RdpClient6.UserName = idCard.IdCardInfo.User.Trim();
                        if (idCard.IdCardInfo.Password != "")
                        {
                            RdpClient6.AdvancedSettings7.ClearTextPassword = Data.Cryptography.Decrypt(idCard.IdCardInfo.Password);
                        }

                        break;
                    }
                }
            }
            else
            {
                if (remoteDesktopInfo.User is object)
                {
                    RdpClient6.UserName = remoteDesktopInfo.User.Trim();
                }

                if (remoteDesktopInfo.Password != "")
                {
                    RdpClient6.AdvancedSettings7.ClearTextPassword = Data.Cryptography.Decrypt(remoteDesktopInfo.Password);
                }
            }

            if (remoteDesktopInfo.Domain is object)
            {
                RdpClient6.Domain = remoteDesktopInfo.Domain.Trim();
            }

            RdpClient6.AdvancedSettings7.RDPPort = remoteDesktopInfo.Port;
            RdpClient6.SecuredSettings2.AudioRedirectionMode = Convert.ToInt32(remoteDesktopInfo.AudioSetting);
            RdpClient6.SecuredSettings2.KeyboardHookMode = Convert.ToInt32(remoteDesktopInfo.KeyboardSetting);
            RdpClient6.AdvancedSettings7.RedirectDrives = remoteDesktopInfo.RedirectDisks;
            RdpClient6.AdvancedSettings7.RedirectPorts = remoteDesktopInfo.RedirectPorts;
            RdpClient6.AdvancedSettings7.RedirectPrinters = remoteDesktopInfo.RedirectPrinters;
            RdpClient6.AdvancedSettings7.RedirectSmartCards = remoteDesktopInfo.RedirectSmartCard;
            RdpClient6.AdvancedSettings7.SmartSizing = remoteDesktopInfo.SmartSize;
            RdpClient6.AdvancedSettings7.allowBackgroundInput = 1;
            RdpClient6.AdvancedSettings7.PinConnectionBar = true;
            RdpClient6.AdvancedSettings7.DisplayConnectionBar = true;
            RdpClient6.AdvancedSettings7.ContainerHandledFullScreen = 0;
            RdpClient6.ConnectingText = "Connecting to " + remoteDesktopInfo.Text + "...";
            RdpClient6.DisconnectedText = "Disconnected from " + remoteDesktopInfo.Text;
            var performanceFlags = 0;
            if (!remoteDesktopInfo.AllowWallpaper)
            {
                performanceFlags += 1;
            }

            if (!remoteDesktopInfo.AllowContents)
            {
                performanceFlags += 2;
            }

            if (!remoteDesktopInfo.AllowAnimation)
            {
                performanceFlags += 4;
            }

            if (!remoteDesktopInfo.AllowThemes)
            {
                performanceFlags += 8;
            }

            RdpClient6.AdvancedSettings7.PerformanceFlags = performanceFlags;
            RdpClient6.AdvancedSettings7.AuthenticationLevel = remoteDesktopInfo.AuthenticationLevel;
            RdpClient6.AdvancedSettings7.EnableCredSspSupport = remoteDesktopInfo.EnableCredSspSupport;
            if (!remoteDesktopInfo.AutoExpand)
            {
                RdpClient6.DesktopHeight = remoteDesktopInfo.DisplayHeight;
                RdpClient6.DesktopWidth = remoteDesktopInfo.DisplayWidth;
            }
            else
            {
                RdpClient6.DesktopHeight = RdpClient6.Height;
                RdpClient6.DesktopWidth = RdpClient6.Width;
            }
        }

        /// <summary>
        /// Same as client 6, through AdvancedSettings8 and SecuredSettings3, plus the gateway
        /// settings. The decrypted connection password is kept in a local so the gateway can reuse
        /// it when GatewayUseConnectionLogin is set.
        /// </summary>
        private void SynchronizeWithRdpClient7()
        {
            if (RdpClient7 == null)
            {
                return;
            }

            Text = remoteDesktopInfo.Text;
            // Stays empty when no id card matches, when the id card GUID is empty or when the
            // stored password is empty. In every case the gateway copy further down skips an empty
            // value.
            string password = string.Empty;
            RdpClient7.AdvancedSettings8.BitmapPersistence = Convert.ToInt32(remoteDesktopInfo.BitmapCaching);
            RdpClient7.ColorDepth = remoteDesktopInfo.ColorDepth;
            RdpClient7.FullScreenTitle = remoteDesktopInfo.Text + " - " + remoteDesktopInfo.Host;
            RdpClient7.AdvancedSettings8.ConnectToServerConsole = remoteDesktopInfo.ConnectToConsole;
            RdpClient7.AdvancedSettings8.ConnectToAdministerServer = remoteDesktopInfo.ConnectToConsole;
            RdpClient7.Server = remoteDesktopInfo.Host.Trim();
            if (remoteDesktopInfo.UseIdCard)
            {
                if (!remoteDesktopInfo.IdCardGuid.Equals(Guid.Empty))
                {
                    foreach (IdCardTreeNode idCard in _IDRoot.Nodes)
                    {
                        if (!idCard.IdCardInfo.ID.Equals(remoteDesktopInfo.IdCardGuid))
                        {
                            continue;
                        }

                        RdpClient7.UserName = idCard.IdCardInfo.User.Trim();
                        if (idCard.IdCardInfo.Password != "")
                        {
                            password = Data.Cryptography.Decrypt(idCard.IdCardInfo.Password);
                        }

                        // Unlike clients 5 and 6, ClearTextPassword is assigned even when the
                        // stored password is empty, which clears a password left from an earlier
                        // connect. In the id card branch this assignment happens only when a card
                        // matches.
                        RdpClient7.AdvancedSettings8.ClearTextPassword = password;
                        break;
                    }
                }
            }
            else
            {
                if (remoteDesktopInfo.User is object)
                {
                    RdpClient7.UserName = remoteDesktopInfo.User.Trim();
                }

                if (remoteDesktopInfo.Password != "")
                {
                    password = Data.Cryptography.Decrypt(remoteDesktopInfo.Password);
                }

                RdpClient7.AdvancedSettings8.ClearTextPassword = password;
            }

            if (remoteDesktopInfo.Domain is object)
            {
                RdpClient7.Domain = remoteDesktopInfo.Domain.Trim();
            }

            RdpClient7.AdvancedSettings8.RDPPort = remoteDesktopInfo.Port;
            RdpClient7.SecuredSettings3.AudioRedirectionMode = Convert.ToInt32(remoteDesktopInfo.AudioSetting);
            RdpClient7.SecuredSettings3.KeyboardHookMode = Convert.ToInt32(remoteDesktopInfo.KeyboardSetting);
            RdpClient7.AdvancedSettings8.RedirectDrives = remoteDesktopInfo.RedirectDisks;
            RdpClient7.AdvancedSettings8.RedirectPorts = remoteDesktopInfo.RedirectPorts;
            RdpClient7.AdvancedSettings8.RedirectPrinters = remoteDesktopInfo.RedirectPrinters;
            RdpClient7.AdvancedSettings8.RedirectSmartCards = remoteDesktopInfo.RedirectSmartCard;
            RdpClient7.AdvancedSettings8.SmartSizing = remoteDesktopInfo.SmartSize;
            RdpClient7.AdvancedSettings8.allowBackgroundInput = 1;
            RdpClient7.AdvancedSettings8.PinConnectionBar = true;
            RdpClient7.AdvancedSettings8.DisplayConnectionBar = true;
            RdpClient7.AdvancedSettings8.ContainerHandledFullScreen = 1;
            RdpClient7.ConnectingText = "Connecting to " + remoteDesktopInfo.Text + "...";
            RdpClient7.DisconnectedText = "Disconnected from " + remoteDesktopInfo.Text;
            var performanceFlags = 0;
            if (!remoteDesktopInfo.AllowWallpaper)
            {
                performanceFlags += 1;
            }

            if (!remoteDesktopInfo.AllowContents)
            {
                performanceFlags += 2;
            }

            if (!remoteDesktopInfo.AllowAnimation)
            {
                performanceFlags += 0x4;
            }

            if (!remoteDesktopInfo.AllowThemes)
            {
                performanceFlags += 0x8;
            }

            RdpClient7.AdvancedSettings8.PerformanceFlags = performanceFlags;
            RdpClient7.AdvancedSettings8.AuthenticationLevel = remoteDesktopInfo.AuthenticationLevel;
            RdpClient7.AdvancedSettings8.EnableCredSspSupport = remoteDesktopInfo.EnableCredSspSupport;
            // Only two GatewayUsage values set the gateway method: 0 with bypass gives 4, 0
            // without bypass gives 0, 8 with bypass gives 2, and 8 without bypass
            // gives 1. Any other GatewayUsage leaves the method at whatever the client already
            // holds. The four tests exclude each other, so at most one of them assigns.
            if (remoteDesktopInfo.GatewayUsage == 0 && remoteDesktopInfo.GatewayBypass)
            {
                RdpClient7.TransportSettings3.GatewayUsageMethod = 4u;
            }

            if (remoteDesktopInfo.GatewayUsage == 0 && !remoteDesktopInfo.GatewayBypass)
            {
                RdpClient7.TransportSettings3.GatewayUsageMethod = 0u;
            }

            if (remoteDesktopInfo.GatewayUsage == 8 && remoteDesktopInfo.GatewayBypass)
            {
                RdpClient7.TransportSettings3.GatewayUsageMethod = 2u;
            }

            if (remoteDesktopInfo.GatewayUsage == 8 && !remoteDesktopInfo.GatewayBypass)
            {
                RdpClient7.TransportSettings3.GatewayUsageMethod = 1u;
            }

            // These two values are set on every connect, whatever GatewayUsage holds.
            RdpClient7.TransportSettings3.GatewayCredsSource = 0u;
            // GatewayDomain is set from the settings here, and the connection-login branch below
            // replaces it with the connection's domain.
            RdpClient7.TransportSettings3.GatewayHostname = remoteDesktopInfo.GatewayServer;
            RdpClient7.TransportSettings3.GatewayDomain = remoteDesktopInfo.GatewayDomain;
            RdpClient7.TransportSettings3.GatewayProfileUsageMethod = 1u;
            // The three credential sources exclude each other and are checked in this order, so
            // GatewayUseConnectionLogin wins even when GatewayUseIdCard is also set. This branch
            // reads UserName and Domain back from the client, so it must stay after the connection
            // credential and Domain assignments above.
            if (remoteDesktopInfo.GatewayUseConnectionLogin)
            {
                RdpClient7.TransportSettings3.GatewayUsername = RdpClient7.UserName;
                if (password != "")
                {
                    RdpClient7.TransportSettings3.GatewayPassword = password;
                }

                RdpClient7.TransportSettings3.GatewayDomain = RdpClient7.Domain;
            }
            else if (remoteDesktopInfo.GatewayUseIdCard)
            {
                // Same first-match search as for the connection id card, keyed by
                // GatewayIdCardGuid. An empty GUID or no match leaves the gateway user name and
                // password as the client held them.
                if (!remoteDesktopInfo.GatewayIdCardGuid.Equals(Guid.Empty))
                {
                    foreach (IdCardTreeNode idCard in _IDRoot.Nodes)
                    {
                        if (!idCard.IdCardInfo.ID.Equals(remoteDesktopInfo.GatewayIdCardGuid))
                        {
                            continue;
                        }

                        RdpClient7.TransportSettings3.GatewayUsername = idCard.IdCardInfo.User.Trim();
                        if (idCard.IdCardInfo.Password != "")
                        {
                            RdpClient7.TransportSettings3.GatewayPassword = Data.Cryptography.Decrypt(idCard.IdCardInfo.Password);
                        }

                        break;
                    }
                }
            }
            else
            {
                // GatewayUser is assigned as stored, with no trim or null check, unlike the id
                // card branch. The password is decrypted only when non-empty.
                RdpClient7.TransportSettings3.GatewayUsername = remoteDesktopInfo.GatewayUser;
                if (remoteDesktopInfo.GatewayPassword != "")
                {
                    RdpClient7.TransportSettings3.GatewayPassword = Data.Cryptography.Decrypt(remoteDesktopInfo.GatewayPassword);
                }
            }

            // The AutoExpand choice works as in SynchronizeWithRdpClient5.
            if (!remoteDesktopInfo.AutoExpand)
            {
                RdpClient7.DesktopHeight = remoteDesktopInfo.DisplayHeight;
                RdpClient7.DesktopWidth = remoteDesktopInfo.DisplayWidth;
            }
            else
            {
                RdpClient7.DesktopHeight = RdpClient7.Height;
                RdpClient7.DesktopWidth = RdpClient7.Width;
            }
        }

        /// <summary>
        /// Same order as client 7, with most settings going through AdvancedSettings9.
        /// PerformanceFlags, AuthenticationLevel and EnableCredSspSupport are written through
        /// AdvancedSettings8, and the GatewayUsage 0 with bypass case goes through
        /// TransportSettings. The other gateway values go through TransportSettings3.
        /// </summary>
        private void SynchronizeWithRdpClient8()
        {
            if (RdpClient8 == null)
            {
                return;
            }

            Text = remoteDesktopInfo.Text;
            // Works as the password local in SynchronizeWithRdpClient7: it is empty unless a
            // stored password was decrypted, and the gateway connection-login branch reuses it.
            string password = string.Empty;
            RdpClient8.AdvancedSettings9.BitmapPersistence = Convert.ToInt32(remoteDesktopInfo.BitmapCaching);
            RdpClient8.ColorDepth = remoteDesktopInfo.ColorDepth;
            RdpClient8.FullScreenTitle = remoteDesktopInfo.Text + " - " + remoteDesktopInfo.Host;
            RdpClient8.AdvancedSettings9.ConnectToServerConsole = remoteDesktopInfo.ConnectToConsole;
            RdpClient8.AdvancedSettings9.ConnectToAdministerServer = remoteDesktopInfo.ConnectToConsole;
            RdpClient8.Server = remoteDesktopInfo.Host.Trim();
            if (remoteDesktopInfo.UseIdCard)
            {
                if (!remoteDesktopInfo.IdCardGuid.Equals(Guid.Empty))
                {
                    foreach (IdCardTreeNode idCard in _IDRoot.Nodes)
                    {
                        if (!idCard.IdCardInfo.ID.Equals(remoteDesktopInfo.IdCardGuid))
                        {
                            continue;
                        }

                        RdpClient8.UserName = idCard.IdCardInfo.User.Trim();
                        if (idCard.IdCardInfo.Password != "")
                        {
                            password = Data.Cryptography.Decrypt(idCard.IdCardInfo.Password);
                        }

                        RdpClient8.AdvancedSettings9.ClearTextPassword = password;
                        break;
                    }
                }
            }
            else
            {
                if (remoteDesktopInfo.User is object)
                {
                    RdpClient8.UserName = remoteDesktopInfo.User.Trim();
                }

                if (remoteDesktopInfo.Password != "")
                {
                    password = Data.Cryptography.Decrypt(remoteDesktopInfo.Password);
                }

                RdpClient8.AdvancedSettings9.ClearTextPassword = password;
            }

            if (remoteDesktopInfo.Domain is object)
            {
                RdpClient8.Domain = remoteDesktopInfo.Domain.Trim();
            }

            RdpClient8.AdvancedSettings9.RDPPort = remoteDesktopInfo.Port;
            RdpClient8.SecuredSettings3.AudioRedirectionMode = Convert.ToInt32(remoteDesktopInfo.AudioSetting);
            RdpClient8.SecuredSettings3.KeyboardHookMode = Convert.ToInt32(remoteDesktopInfo.KeyboardSetting);
            RdpClient8.AdvancedSettings9.RedirectDrives = remoteDesktopInfo.RedirectDisks;
            RdpClient8.AdvancedSettings9.RedirectPorts = remoteDesktopInfo.RedirectPorts;
            RdpClient8.AdvancedSettings9.RedirectPrinters = remoteDesktopInfo.RedirectPrinters;
            RdpClient8.AdvancedSettings9.RedirectSmartCards = remoteDesktopInfo.RedirectSmartCard;
            RdpClient8.AdvancedSettings9.SmartSizing = remoteDesktopInfo.SmartSize;
            RdpClient8.AdvancedSettings9.allowBackgroundInput = 1;
            RdpClient8.AdvancedSettings9.PinConnectionBar = true;
            RdpClient8.AdvancedSettings9.DisplayConnectionBar = true;
            RdpClient8.AdvancedSettings9.ContainerHandledFullScreen = 1;
            RdpClient8.ConnectingText = "Connecting to " + remoteDesktopInfo.Text + "...";
            RdpClient8.DisconnectedText = "Disconnected from " + remoteDesktopInfo.Text;
            var performanceFlags = 0;
            if (!remoteDesktopInfo.AllowWallpaper)
            {
                performanceFlags += 1;
            }

            if (!remoteDesktopInfo.AllowContents)
            {
                performanceFlags += 2;
            }

            if (!remoteDesktopInfo.AllowAnimation)
            {
                performanceFlags += 0x4;
            }

            if (!remoteDesktopInfo.AllowThemes)
            {
                performanceFlags += 0x8;
            }

            RdpClient8.AdvancedSettings8.PerformanceFlags = performanceFlags;
            RdpClient8.AdvancedSettings8.AuthenticationLevel = remoteDesktopInfo.AuthenticationLevel;
            RdpClient8.AdvancedSettings8.EnableCredSspSupport = remoteDesktopInfo.EnableCredSspSupport;
            // The four GatewayUsage and GatewayBypass combinations map to the same values as for
            // client 7, and at most one of them assigns.
            if (remoteDesktopInfo.GatewayUsage == 0 && remoteDesktopInfo.GatewayBypass)
            {
                RdpClient8.TransportSettings.GatewayUsageMethod = 4u;
            }

            if (remoteDesktopInfo.GatewayUsage == 0 && !remoteDesktopInfo.GatewayBypass)
            {
                RdpClient8.TransportSettings3.GatewayUsageMethod = 0u;
            }

            if (remoteDesktopInfo.GatewayUsage == 8 && remoteDesktopInfo.GatewayBypass)
            {
                RdpClient8.TransportSettings3.GatewayUsageMethod = 2u;
            }

            if (remoteDesktopInfo.GatewayUsage == 8 && !remoteDesktopInfo.GatewayBypass)
            {
                RdpClient8.TransportSettings3.GatewayUsageMethod = 1u;
            }

            RdpClient8.TransportSettings3.GatewayCredsSource = 0u;
            RdpClient8.TransportSettings3.GatewayHostname = remoteDesktopInfo.GatewayServer;
            RdpClient8.TransportSettings3.GatewayDomain = remoteDesktopInfo.GatewayDomain;
            RdpClient8.TransportSettings3.GatewayProfileUsageMethod = 1u;
            // Order matters as for client 7. This copies UserName and Domain already set on the
            // client and overrides the GatewayDomain assigned above. The gateway password is only
            // set when password is non-empty.
            if (remoteDesktopInfo.GatewayUseConnectionLogin)
            {
                RdpClient8.TransportSettings3.GatewayUsername = RdpClient8.UserName;
                if (password != "")
                {
                    RdpClient8.TransportSettings3.GatewayPassword = password;
                }

                RdpClient8.TransportSettings3.GatewayDomain = RdpClient8.Domain;
            }
            else if (remoteDesktopInfo.GatewayUseIdCard)
            {
                // Gateway id card lookup, first match by GatewayIdCardGuid, as in
                // SynchronizeWithRdpClient7.
                if (!remoteDesktopInfo.GatewayIdCardGuid.Equals(Guid.Empty))
                {
                    foreach (IdCardTreeNode idCard in _IDRoot.Nodes)
                    {
                        if (!idCard.IdCardInfo.ID.Equals(remoteDesktopInfo.GatewayIdCardGuid))
                        {
                            continue;
                        }

                        RdpClient8.TransportSettings3.GatewayUsername = idCard.IdCardInfo.User.Trim();
                        if (idCard.IdCardInfo.Password != "")
                        {
                            RdpClient8.TransportSettings3.GatewayPassword = Data.Cryptography.Decrypt(idCard.IdCardInfo.Password);
                        }

                        break;
                    }
                }
            }
            else
            {
                // Stored gateway user, with the password decrypted only when non-empty, as for
                // client 7.
                RdpClient8.TransportSettings3.GatewayUsername = remoteDesktopInfo.GatewayUser;
                if (remoteDesktopInfo.GatewayPassword != "")
                {
                    RdpClient8.TransportSettings3.GatewayPassword = Data.Cryptography.Decrypt(remoteDesktopInfo.GatewayPassword);
                }
            }

            // The AutoExpand choice works as in SynchronizeWithRdpClient5.
            if (!remoteDesktopInfo.AutoExpand)
            {
                RdpClient8.DesktopHeight = remoteDesktopInfo.DisplayHeight;
                RdpClient8.DesktopWidth = remoteDesktopInfo.DisplayWidth;
            }
            else
            {
                RdpClient8.DesktopHeight = RdpClient8.Height;
                RdpClient8.DesktopWidth = RdpClient8.Width;
            }
        }

        /// <summary>
        /// Hides any error left from a previous disconnect. It also clears the control's context
        /// menu while a session is being set up, and disables the connect item so it can't be
        /// clicked before the session reports connected. OnDisconnected puts the menu back.
        /// </summary>
        private void RdpClient_OnConnecting(object sender, EventArgs e)
        {
            ErrorTextBox.SendToBack();
            ErrorTextBox.Visible = false;

            ContextMenuStrip = null;
            contextMenuItemConnect.Enabled = false;
            ChangeIcon(IconColor.Yellow);
        }

        /// <summary>
        /// The item's text becomes "Disconnect". contextMenuItemConnect_Click reads that text to
        /// decide what a click does, so the text also serves as the connection state.
        /// </summary>
        private void RdpClient_OnConnected(object sender, EventArgs e)
        {
            contextMenuItemConnect.Enabled = true;
            contextMenuItemConnect.Text = "Disconnect";
            contextMenuItemConnect.Image = Properties.Resources.RemoteDesktopDisconnect;
            ChangeIcon(IconColor.Blue);
        }

        /// <summary>
        /// Green marks a completed login, coming after Blue for the connection itself.
        /// </summary>
        private void RdpClient_OnLoginComplete(object sender, EventArgs e)
        {
            ChangeIcon(IconColor.Green);
        }

        /// <summary>
        /// Puts contextMenuStrip1 back as the context menu, since OnConnecting cleared it. It then
        /// resets the connect item to "Connect", enabled, and reports Red. These steps run for
        /// every disconnect reason, including the ones that show no error box.
        /// </summary>
        private void RdpClient_OnDisconnected(object sender, IMsTscAxEvents_OnDisconnectedEvent e)
        {
            ContextMenuStrip = contextMenuStrip1;
            // Disconnect reasons 1 and 2 show no error box. Every other reason shows the client's
            // own description, built from the reason and the extended reason. The extended reason
            // is cast to fit the uint parameter.
            if (e.discReason != 1 & e.discReason != 2)
            {
                // Only the client for the current version is asked for a description. A null
                // client leaves the error box with its previous text, and the box is still brought
                // to the front and shown.
                switch (Data.InternalSettings.RDPVersion)
                {
                    case 5:
                        {
                            if (RdpClient5 is object)
                            {
                                ErrorTextBox.Text = RdpClient5.GetErrorDescription((uint)e.discReason, (uint)RdpClient5.ExtendedDisconnectReason);
                            }

                            break;
                        }

                    case 6:
                        {
                            if (RdpClient6 is object)
                            {
                                ErrorTextBox.Text = RdpClient6.GetErrorDescription((uint)e.discReason, (uint)RdpClient6.ExtendedDisconnectReason);
                            }

                            break;
                        }

                    case 7:
                        {
                            if (RdpClient7 is object)
                            {
                                ErrorTextBox.Text = RdpClient7.GetErrorDescription((uint)e.discReason, (uint)RdpClient7.ExtendedDisconnectReason);
                            }

                            break;
                        }
                    case 8:
                        {
                            if (RdpClient8 is object)
                            {
                                ErrorTextBox.Text = RdpClient8.GetErrorDescription((uint)e.discReason, (uint)RdpClient8.ExtendedDisconnectReason);
                            }

                            break;
                        }
                }

                ErrorTextBox.BringToFront();
                ErrorTextBox.Visible = true;
            }

            contextMenuItemConnect.Text = "Connect";
            contextMenuItemConnect.Image = Properties.Resources.RemoteDesktopConnect;
            contextMenuItemConnect.Enabled = true;
            ChangeIcon(IconColor.Red);
        }

        /// <summary>
        /// Checks for attached handlers first, so raising the event with no subscribers does
        /// nothing.
        /// </summary>
        private void ChangeIcon(IconColor Icon)
        {
            if (IconChanged is object)
                IconChanged(this, Icon);
        }

        /// <summary>
        /// Same handler check as ChangeIcon. The EventArgs from the menu click is passed through
        /// unchanged.
        /// </summary>
        private void CloseWindow(EventArgs e)
        {
            if (WindowClosed is object)
                WindowClosed(this, e);
        }

        /// <summary>
        /// When focus leaves this control, the panel holding the client is disabled. MouseClick and
        /// MouseEnter enable it again. The panel also starts disabled in InitializeComponent.
        /// </summary>
        private void RDP_Leave(object sender, EventArgs e)
        {
            RDClientContainer.Enabled = false;
        }

        /// <summary>
        /// Sets FullScreen on the client for the current version without a null check, so the
        /// client must exist. For clients 5 and 6, ContainerHandledFullScreen is 0, for 7 and 8 it
        /// is 1.
        /// </summary>
        private void btnFullscreen_Click(object sender, EventArgs e)
        {
            switch (Data.InternalSettings.RDPVersion)
            {
                case 5:
                    {
                        RdpClient5.FullScreen = true;
                        break;
                    }

                case 6:
                    {
                        RdpClient6.FullScreen = true;
                        break;
                    }

                case 7:
                    {
                        RdpClient7.FullScreen = true;
                        break;
                    }
                case 8:
                    {
                        RdpClient8.FullScreen = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// Connects with freshly synchronized settings, then moves focus to the client. Focus
        /// errors are swallowed.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            ConnectRdpClient();
            FocusRdpClient();
        }

        /// <summary>
        /// Disconnects the current version's client. A null client does nothing.
        /// </summary>
        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            DisconnectRdpClient();
        }

        /// <summary>
        /// The first connect is not made here. Load only starts the timer, and its Tick makes the
        /// connect after Load has returned. With no Interval set, the WinForms default of 100 ms
        /// applies.
        /// </summary>
        private void RDP_Load(object sender, EventArgs e)
        {
            timer1.Enabled = true;
        }

        /// <summary>
        /// The timer disables itself before connecting, so it fires only once per Load and a slow
        /// connect can't start a second tick.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            timer1.Enabled = false;
            ConnectRdpClient();
            FocusRdpClient();
        }

        /// <summary>
        /// A click enables the client panel and brings the current client to the front with focus.
        /// There is no null check, so the client for RDPVersion must exist.
        /// </summary>
        private void RDP_MouseClick(object sender, MouseEventArgs e)
        {
            RDClientContainer.Enabled = true;
            switch (Data.InternalSettings.RDPVersion)
            {
                case 5:
                    {
                        RdpClient5.BringToFront();
                        RdpClient5.Focus();
                        break;
                    }

                case 6:
                    {
                        RdpClient6.BringToFront();
                        RdpClient6.Focus();
                        break;
                    }

                case 7:
                    {
                        RdpClient7.BringToFront();
                        RdpClient7.Focus();
                        break;
                    }
                case 8:
                    {
                        RdpClient8.BringToFront();
                        RdpClient8.Focus();
                        break;
                    }
            }
        }

        /// <summary>
        /// The item text is the state: "Connect" starts a connection, and any other text, which
        /// OnConnected sets to "Disconnect", ends it. Connecting from the menu does not focus the
        /// client afterwards, unlike the button and timer paths.
        /// </summary>
        private void contextMenuItemConnect_Click(object sender, EventArgs e)
        {
            if (contextMenuItemConnect.Text == "Connect")
            {
                ConnectRdpClient();
            }
            else
            {
                DisconnectRdpClient();
            }
        }

        /// <summary>
        /// Only raises WindowClosed. Closing or removing the control is left to the subscriber.
        /// </summary>
        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CloseWindow(e);
        }

        /// <summary>
        /// Entering the control with the mouse does the same as a click: it enables the panel and
        /// brings the current client to the front with focus, again without a null check.
        /// </summary>
        private void RdpControl_MouseEnter(object sender, EventArgs e)
        {
            RDClientContainer.Enabled = true;
            switch (Data.InternalSettings.RDPVersion)
            {
                case 5:
                    {
                        RdpClient5.BringToFront();
                        RdpClient5.Focus();
                        break;
                    }

                case 6:
                    {
                        RdpClient6.BringToFront();
                        RdpClient6.Focus();
                        break;
                    }

                case 7:
                    {
                        RdpClient7.BringToFront();
                        RdpClient7.Focus();
                        break;
                    }
                case 8:
                    {
                        RdpClient8.BringToFront();
                        RdpClient8.Focus();
                        break;
                    }
            }
        }

        private void testToolStripMenuItem_Click(object sender, EventArgs e)
        {
        }

        private void RDClientContainer_EnabledChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Opening the context menu disables the client panel, so the menu gets the input. A later
        /// mouse click or mouse enter enables it again.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            RDClientContainer.Enabled = false;
        }

        private void RemoteDesktopControl_MouseDown(object sender, MouseEventArgs e)
        {
        }

        private void RDClientContainer_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// Only the field for the current RDPVersion is ever set, by the constructor, and
        /// RDP_ControlRemoved sets it back to null. The fields are public, so code outside this
        /// control can read or replace the client.
        /// </summary>
        public AxMsRdpClient5 RdpClient5;
        public AxMsRdpClient6 RdpClient6;
        public AxMsRdpClient7 RdpClient7;
        public AxMsRdpClient8NotSafeForScripting RdpClient8;

        #region Form stuff

        /// <summary>
        /// Owns the timer and the context menu, which both take it in their constructors, and
        /// Dispose disposes it with them.
        /// </summary>
        private IContainer components;
        private Panel RDClientContainer;
        private Timer timer1;
        private ToolStripMenuItem contextMenuItemConnect;
        private ToolStripMenuItem closeToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        /// <summary>
        /// Public, and set back as the control's ContextMenuStrip on every disconnect after
        /// OnConnecting has cleared it.
        /// </summary>
        public ContextMenuStrip contextMenuStrip1;
        /// <summary>
        /// Starts hidden. OnDisconnected shows it with the client's error description, and
        /// OnConnecting hides it again.
        /// </summary>
        private KryptonRichTextBox ErrorTextBox;

        /// <summary>
        /// Disposes components only when called with disposing true, and components can be null if
        /// InitializeComponent never ran. The base call always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components is object)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the child controls. The client panel starts disabled, anchored on all four sides
        /// at (-1, -1). The context menu holds Connect, a separator and Close. The error box is
        /// anchored to the bottom right and starts hidden. The timer gets only its Tick handler, so
        /// its default Interval applies. The control's Load, Leave, mouse and ControlRemoved events
        /// are wired here, including the ControlRemoved handler that disposes the client.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            RDClientContainer = new Panel();
            timer1 = new Timer(components);
            contextMenuStrip1 = new ContextMenuStrip(components);
            contextMenuItemConnect = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            closeToolStripMenuItem = new ToolStripMenuItem();
            ErrorTextBox = new KryptonRichTextBox();
            contextMenuStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // RDClientContainer
            // 
            RDClientContainer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            RDClientContainer.AutoSize = true;
            RDClientContainer.BackColor = Color.Transparent;
            RDClientContainer.Enabled = false;
            RDClientContainer.ForeColor = Color.Transparent;
            RDClientContainer.Location = new Point(-1, -1);
            RDClientContainer.Margin = new Padding(0);
            RDClientContainer.Name = "RDClientContainer";
            RDClientContainer.Size = new Size(501, 463);
            RDClientContainer.TabIndex = 5;
            RDClientContainer.Paint += RDClientContainer_Paint;
            RDClientContainer.EnabledChanged += RDClientContainer_EnabledChanged;
            // 
            // timer1
            // 
            timer1.Tick += timer1_Tick;
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Font = new Font("Segoe UI", 9F);
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { contextMenuItemConnect, toolStripSeparator1, closeToolStripMenuItem });
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(120, 54);
            contextMenuStrip1.Opening += contextMenuStrip1_Opening;
            // 
            // contextMenuItemConnect
            // 
            contextMenuItemConnect.Image = Properties.Resources.RemoteDesktopConnect;
            contextMenuItemConnect.Name = "contextMenuItemConnect";
            contextMenuItemConnect.Size = new Size(119, 22);
            contextMenuItemConnect.Text = "Connect";
            contextMenuItemConnect.Click += contextMenuItemConnect_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(116, 6);
            // 
            // closeToolStripMenuItem
            // 
            closeToolStripMenuItem.Image = Properties.Resources.Close;
            closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            closeToolStripMenuItem.Size = new Size(119, 22);
            closeToolStripMenuItem.Text = "Close";
            closeToolStripMenuItem.Click += closeToolStripMenuItem_Click;
            // 
            // ErrorTextBox
            // 
            ErrorTextBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ErrorTextBox.Location = new Point(151, 361);
            ErrorTextBox.Name = "ErrorTextBox";
            ErrorTextBox.ReadOnly = true;
            ErrorTextBox.Size = new Size(330, 85);
            ErrorTextBox.StateCommon.Back.Color1 = Color.FromArgb(255, 227, 227);
            ErrorTextBox.StateCommon.Border.Color1 = Color.FromArgb(221, 0, 0);
            ErrorTextBox.StateCommon.Border.Color2 = Color.FromArgb(221, 0, 0);
            ErrorTextBox.StateCommon.Border.DrawBorders = PaletteDrawBorders.All;
            ErrorTextBox.StateCommon.Border.ImageStyle = PaletteImageStyle.Inherit;
            ErrorTextBox.StateCommon.Border.Rounding = 2;
            ErrorTextBox.StateCommon.Border.Width = 2;
            ErrorTextBox.StateCommon.Content.Color1 = Color.FromArgb(157, 0, 51);
            ErrorTextBox.TabIndex = 0;
            ErrorTextBox.Text = "";
            ErrorTextBox.Visible = false;
            // 
            // RemoteDesktopControl
            // 
            AutoScaleMode = AutoScaleMode.None;
            ContextMenuStrip = contextMenuStrip1;
            Controls.Add(RDClientContainer);
            Controls.Add(ErrorTextBox);
            Name = "RemoteDesktopControl";
            Size = new Size(499, 461);
            Load += RDP_Load;
            Leave += RDP_Leave;
            MouseClick += RDP_MouseClick;
            MouseDown += RemoteDesktopControl_MouseDown;
            ControlRemoved += RDP_ControlRemoved;
            MouseEnter += RdpControl_MouseEnter;
            contextMenuStrip1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion Form stuff
    }
}
