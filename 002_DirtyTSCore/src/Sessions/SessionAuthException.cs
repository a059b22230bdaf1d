namespace DirtyTS.Core.Sessions;

/// <summary>The server did not accept the credentials. The session ends in
/// <see cref="SessionState.Failed"/> and is never retried on its own, so a wrong password cannot
/// lock the account; the user is asked for the credential instead.</summary>
public sealed class SessionAuthException(string message) : Exception(message);
