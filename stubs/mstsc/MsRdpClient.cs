// STAND-IN for the COM interfaces and enum of the Remote Desktop ActiveX type library (MSTSCLib)
// that RdpSessionHost uses. Only the members it calls are declared. They are plain interfaces, not
// COM imports, so the real control's object never casts to them and nothing is called through a
// made-up vtable.
namespace MSTSCLib;

/// <summary>The client's scripting surface: server, credentials, size, connect and disconnect.</summary>
public interface IMsRdpClient9
{
    /// <summary>Host name or address to connect to.</summary>
    string Server { get; set; }

    /// <summary>User name for the logon.</summary>
    string UserName { get; set; }

    /// <summary>Domain for the logon; empty for none.</summary>
    string Domain { get; set; }

    /// <summary>Initial desktop width in pixels.</summary>
    int DesktopWidth { get; set; }

    /// <summary>Initial desktop height in pixels.</summary>
    int DesktopHeight { get; set; }

    /// <summary>Colour depth in bits per pixel.</summary>
    int ColorDepth { get; set; }

    /// <summary>The advanced settings object.</summary>
    IMsRdpClientAdvancedSettings8 AdvancedSettings9 { get; }

    /// <summary>The secured settings object.</summary>
    IMsRdpClientSecuredSettings2 SecuredSettings3 { get; }

    /// <summary>0 not connected, 1 connected, 2 connecting.</summary>
    short Connected { get; }

    /// <summary>The extended reason of the last disconnect.</summary>
    int ExtendedDisconnectReason { get; }

    /// <summary>Starts connecting; the outcome arrives as events.</summary>
    void Connect();

    /// <summary>Starts disconnecting; the end arrives as an OnDisconnected event.</summary>
    void Disconnect();

    /// <summary>The client's text for a disconnect reason and extended reason.</summary>
    string GetErrorDescription(uint disconnectReason, uint extendedDisconnectReason);

    /// <summary>Sends a new desktop size, orientation and scale to a live session.</summary>
    void UpdateSessionDisplaySettings(uint ulDesktopWidth, uint ulDesktopHeight, uint ulPhysicalWidth,
        uint ulPhysicalHeight, uint ulOrientation, uint ulDesktopScaleFactor, uint ulDeviceScaleFactor);
}

/// <summary>Advanced connection settings.</summary>
public interface IMsRdpClientAdvancedSettings8
{
    /// <summary>TCP port of the server.</summary>
    int RDPPort { get; set; }

    /// <summary>Whether CredSSP (network level authentication) may be used.</summary>
    bool EnableCredSspSupport { get; set; }

    /// <summary>Server authentication level: 0 none, 1 required, 2 warn.</summary>
    uint AuthenticationLevel { get; set; }

    /// <summary>Whether the desktop is scaled to the control's size.</summary>
    bool SmartSizing { get; set; }

    /// <summary>Nonzero when the container, not the control, handles full screen.</summary>
    int ContainerHandledFullScreen { get; set; }

    /// <summary>Whether the client reconnects by itself after a network drop.</summary>
    bool EnableAutoReconnect { get; set; }

    /// <summary>Whether the clipboard is shared with the session.</summary>
    bool RedirectClipboard { get; set; }

    /// <summary>Whether local drives are shared with the session.</summary>
    bool RedirectDrives { get; set; }

    /// <summary>The logon password; it can be set but never read back.</summary>
    string ClearTextPassword { set; }
}

/// <summary>Secured settings.</summary>
public interface IMsRdpClientSecuredSettings2
{
    /// <summary>Where Windows key combinations go: 0 local, 1 remote, 2 remote in full screen only.</summary>
    int KeyboardHookMode { get; set; }
}

/// <summary>Named extended properties of the client.</summary>
public interface IMsRdpExtendedSettings
{
    /// <summary>Sets a named property; the value is passed as a VARIANT by reference.</summary>
    void set_Property(string bstrPropertyName, ref object pValue);
}

/// <summary>What the client does after an OnAutoReconnecting event.</summary>
public enum AutoReconnectContinueState
{
    /// <summary>Go on reconnecting by itself.</summary>
    autoReconnectContinueAutomatic = 0,

    /// <summary>Stop reconnecting.</summary>
    autoReconnectContinueStop = 1,

    /// <summary>Wait for the container to decide.</summary>
    autoReconnectContinueManual = 2,
}
