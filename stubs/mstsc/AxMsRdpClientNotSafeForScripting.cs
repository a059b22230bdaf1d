// STAND-IN for the Windows Forms wrappers of the Remote Desktop ActiveX control, versions 9 to 11
// (AxMSTSCLib.AxMsRdpClient*NotSafeForScripting). They wrap no control: the class id they hand to
// AxHost is empty, so creating one fails as it does where mstscax.dll is absent, and RdpSessionHost
// then reports that the Remote Desktop client could not be loaded. The events RdpSessionHost hooks
// by name are declared so it finds them; nothing raises them.
using System;
using System.Windows.Forms;

namespace AxMSTSCLib;

/// <summary>The wrapper members shared by the three client versions.</summary>
public abstract class AxMsRdpClientNotSafeForScripting : AxHost
{
    /// <summary>No COM class stands behind the stand-in.</summary>
    private const string NoClass = "00000000-0000-0000-0000-000000000000";

    protected AxMsRdpClientNotSafeForScripting() : base(NoClass)
    {
    }

    // Declared for RdpSessionHost to hook; with no control behind them nothing raises them.
#pragma warning disable CS0067
    /// <summary>Raised when the logon has completed.</summary>
    public event EventHandler OnLoginComplete;

    /// <summary>Raised when the session has ended.</summary>
    public event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnected;

    /// <summary>Raised when the client has failed and cannot go on.</summary>
    public event IMsTscAxEvents_OnFatalErrorEventHandler OnFatalError;

    /// <summary>Raised when the logon has failed.</summary>
    public event IMsTscAxEvents_OnLogonErrorEventHandler OnLogonError;

    /// <summary>Raised when the control hands keyboard focus back to its container.</summary>
    public event IMsTscAxEvents_OnFocusReleasedEventHandler OnFocusReleased;

    /// <summary>Raised before an automatic reconnect attempt; the handler may stop it.</summary>
    public event IMsTscAxEvents_OnAutoReconnectingEventHandler OnAutoReconnecting;

    /// <summary>Raised before an automatic reconnect attempt, with the attempt count.</summary>
    public event IMsTscAxEvents_OnAutoReconnecting2EventHandler OnAutoReconnecting2;

    /// <summary>Raised when an automatic reconnect has succeeded.</summary>
    public event EventHandler OnAutoReconnected;
#pragma warning restore CS0067
}

/// <summary>Client version 9.</summary>
public class AxMsRdpClient9NotSafeForScripting : AxMsRdpClientNotSafeForScripting
{
}

/// <summary>Client version 10.</summary>
public class AxMsRdpClient10NotSafeForScripting : AxMsRdpClientNotSafeForScripting
{
}

/// <summary>Client version 11.</summary>
public class AxMsRdpClient11NotSafeForScripting : AxMsRdpClientNotSafeForScripting
{
}
