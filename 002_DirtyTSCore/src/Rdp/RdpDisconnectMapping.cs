/*
 * Turns the Remote Desktop control's disconnect codes into a DropReason and a line for the user.
 * The codes are the control's documented disconnect reasons (OnDisconnected) and extended
 * disconnect reasons (ExtendedDisconnectReason). A disconnect this program asked for is the
 * user's; the logon failures are authentication; the session ended from the remote side (logged
 * off, disconnected there, idle timeout, taken over by another client) is the remote end, which is
 * not reconnected on its own; everything else is a lost link.
 */
using DirtyTS.Core.Sessions;

namespace DirtyTS.Core.Rdp;

/// <summary>Maps Remote Desktop disconnect codes.</summary>
public static class RdpDisconnectMapping
{
    /// <summary>Local disconnection, not an error.</summary>
    private const int LocalNotError = 1;
    /// <summary>Disconnected by the remote user.</summary>
    private const int RemoteByUser = 2;
    /// <summary>Disconnected by the server.</summary>
    private const int ByServer = 3;

    /// <summary>Logon failures: wrong credentials, no such user, account disabled, restricted,
    /// locked out or expired, password expired or due for change.</summary>
    private static readonly HashSet<int> LogonFailures = [0x807, 0xA07, 0xB07, 0xC07, 0xD07, 0xE07, 0xF07, 0x1207];

    /// <summary>Extended reasons that mean the account may not log on: insufficient privileges,
    /// fresh credentials required.</summary>
    private static readonly HashSet<int> ExtendedAuth = [9, 10];

    /// <summary>Extended reasons that mean the remote side ended the session: disconnected or
    /// logged off by an administrator, idle or logon timeout, replaced by another connection,
    /// disconnected or logged off by the user inside the session.</summary>
    private static readonly HashSet<int> ExtendedRemoteEnd = [1, 2, 3, 4, 5, 11, 12];

    /// <summary>Why the session ended, given the disconnect reason, the extended reason, and
    /// whether this program asked for the disconnect.</summary>
    public static DropReason Map(int discReason, int extended, bool weDisconnected)
    {
        if (weDisconnected) return DropReason.UserRequested;
        if (LogonFailures.Contains(discReason) || ExtendedAuth.Contains(extended)) return DropReason.AuthFailed;
        if (discReason == LocalNotError) return DropReason.UserRequested;
        if (discReason is RemoteByUser or ByServer || ExtendedRemoteEnd.Contains(extended)) return DropReason.RemoteEnded;
        return DropReason.Network;
    }

    /// <summary>The line shown for a disconnect: the control's own description when it gave one,
    /// else a plain one for the reason, followed by the codes.</summary>
    public static string Describe(DropReason reason, int discReason, int extended, string? description)
    {
        var text = string.IsNullOrWhiteSpace(description)
            ? reason switch
            {
                DropReason.UserRequested => "The connection was closed.",
                DropReason.AuthFailed => "The remote computer did not accept the credentials.",
                DropReason.RemoteEnded => "The remote session ended.",
                _ => "The connection to the remote computer was lost.",
            }
            : description.Trim();
        return extended == 0
            ? $"{text} (code 0x{discReason:X})"
            : $"{text} (code 0x{discReason:X}, extended {extended})";
    }
}
