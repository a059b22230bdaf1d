/*
 * Formats timing lines for tab switches and sorts each switch into one of three kinds by session
 * state.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Sessions;

namespace DirtyTS.Core.Util;

public static class PerfStats
{
    /// <summary>
    /// The invariant culture keeps a dot as the decimal separator, so a revive at 12.34 ms prints
    /// tab-switch-revive, the type name, then 12.3.
    /// </summary>
    public static string FormatLine(ConnectionType type, double milliseconds, SwitchKind kind = SwitchKind.Connected) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{(kind == SwitchKind.Connecting ? "tab-switch-connecting" : kind == SwitchKind.Revive ? "tab-switch-revive" : "tab-switch")} {type} {milliseconds:F1}");

    /// <summary>Połączone, w trakcie łączenia (także czekające na dane logowania) i wznowienie —
    /// trzy rodzaje przełączenia, które raport musi oddzielić.</summary>
    public static SwitchKind Classify(SessionState state, bool awaitingCredentials) => state == SessionState.Connected
        ? SwitchKind.Connected
        : awaitingCredentials || state is SessionState.Connecting or SessionState.Reconnecting ? SwitchKind.Connecting : SwitchKind.Revive;
}
