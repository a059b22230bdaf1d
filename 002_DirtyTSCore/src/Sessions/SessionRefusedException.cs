namespace DirtyTS.Core.Sessions;

/// <summary>The connection was refused for a reason that trying again as-is will not change (a
/// port in use, a changed host key, a missing key file). The session ends in
/// <see cref="SessionState.Failed"/> without an automatic retry.</summary>
public sealed class SessionRefusedException(string message) : Exception(message);
