// STAND-IN for the event delegates and event argument classes of the Remote Desktop ActiveX
// wrapper (AxMSTSCLib) that RdpSessionHost hooks. Like the wrapper's own, the argument classes do
// not derive from EventArgs and carry the values in public fields.
using MSTSCLib;

namespace AxMSTSCLib;

/// <summary>Arguments of OnDisconnected.</summary>
public class IMsTscAxEvents_OnDisconnectedEvent
{
    /// <summary>The disconnect reason code.</summary>
    public int discReason;

    public IMsTscAxEvents_OnDisconnectedEvent(int discReason)
    {
        this.discReason = discReason;
    }
}

/// <summary>Handles OnDisconnected.</summary>
public delegate void IMsTscAxEvents_OnDisconnectedEventHandler(object sender, IMsTscAxEvents_OnDisconnectedEvent e);

/// <summary>Arguments of OnFatalError.</summary>
public class IMsTscAxEvents_OnFatalErrorEvent
{
    /// <summary>The fatal error code.</summary>
    public int errorCode;

    public IMsTscAxEvents_OnFatalErrorEvent(int errorCode)
    {
        this.errorCode = errorCode;
    }
}

/// <summary>Handles OnFatalError.</summary>
public delegate void IMsTscAxEvents_OnFatalErrorEventHandler(object sender, IMsTscAxEvents_OnFatalErrorEvent e);

/// <summary>Arguments of OnLogonError.</summary>
public class IMsTscAxEvents_OnLogonErrorEvent
{
    /// <summary>The logon error code.</summary>
    public int lError;

    public IMsTscAxEvents_OnLogonErrorEvent(int lError)
    {
        this.lError = lError;
    }
}

/// <summary>Handles OnLogonError.</summary>
public delegate void IMsTscAxEvents_OnLogonErrorEventHandler(object sender, IMsTscAxEvents_OnLogonErrorEvent e);

/// <summary>Arguments of OnFocusReleased.</summary>
public class IMsTscAxEvents_OnFocusReleasedEvent
{
    /// <summary>The direction focus leaves in.</summary>
    public int iDirection;

    public IMsTscAxEvents_OnFocusReleasedEvent(int iDirection)
    {
        this.iDirection = iDirection;
    }
}

/// <summary>Handles OnFocusReleased.</summary>
public delegate void IMsTscAxEvents_OnFocusReleasedEventHandler(object sender, IMsTscAxEvents_OnFocusReleasedEvent e);

/// <summary>Arguments of OnAutoReconnecting; a handler may change <see cref="pArcContinueStatus"/>.</summary>
public class IMsTscAxEvents_OnAutoReconnectingEvent
{
    /// <summary>The reason the session dropped.</summary>
    public int disconnectReason;

    /// <summary>The number of this attempt.</summary>
    public int attemptCount;

    /// <summary>What the client does next; the handler's value is read back.</summary>
    public AutoReconnectContinueState pArcContinueStatus;

    public IMsTscAxEvents_OnAutoReconnectingEvent(int disconnectReason, int attemptCount, AutoReconnectContinueState pArcContinueStatus)
    {
        this.disconnectReason = disconnectReason;
        this.attemptCount = attemptCount;
        this.pArcContinueStatus = pArcContinueStatus;
    }
}

/// <summary>Handles OnAutoReconnecting.</summary>
public delegate void IMsTscAxEvents_OnAutoReconnectingEventHandler(object sender, IMsTscAxEvents_OnAutoReconnectingEvent e);

/// <summary>Arguments of OnAutoReconnecting2.</summary>
public class IMsTscAxEvents_OnAutoReconnecting2Event
{
    /// <summary>The reason the session dropped.</summary>
    public int disconnectReason;

    /// <summary>Whether the network is available.</summary>
    public bool networkAvailable;

    /// <summary>The number of this attempt.</summary>
    public int attemptCount;

    /// <summary>The most attempts the client makes.</summary>
    public int maxAttemptCount;

    public IMsTscAxEvents_OnAutoReconnecting2Event(int disconnectReason, bool networkAvailable, int attemptCount, int maxAttemptCount)
    {
        this.disconnectReason = disconnectReason;
        this.networkAvailable = networkAvailable;
        this.attemptCount = attemptCount;
        this.maxAttemptCount = maxAttemptCount;
    }
}

/// <summary>Handles OnAutoReconnecting2.</summary>
public delegate void IMsTscAxEvents_OnAutoReconnecting2EventHandler(object sender, IMsTscAxEvents_OnAutoReconnecting2Event e);
