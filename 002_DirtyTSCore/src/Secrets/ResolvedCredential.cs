/*
 * The credential a session connects with, and the one the user typed at a prompt together with
 * what the tree held when it was typed.
 */
namespace DirtyTS.Core.Secrets;

/// <summary>
/// What a connection logs in with, as the tree and vault give it: the username and password, the
/// RDP domain, and the SSH key file (a path on disk) with its passphrase. Compared by value.
/// </summary>
public sealed record ResolvedCredential(string? Username, string? Password, string? Domain, string? KeyPath, string? KeyPassphrase)
{
    /// <summary>Shows everything but the password and passphrase.</summary>
    public override string ToString() => $"ResolvedCredential {{ Username = {Username}, Domain = {Domain}, KeyPath = {KeyPath} }}";
}

/// <summary>
/// The username and password typed at a prompt, with <paramref name="Baseline"/>: the tree's
/// credential right after the prompt (and any save it made), which decides how long the typed
/// values stand (<see cref="CredentialPrecedence"/>).
/// </summary>
public sealed record PromptedCredential(string? Username, string? Password, ResolvedCredential Baseline)
{
    /// <summary>Shows the username only.</summary>
    public override string ToString() => $"PromptedCredential {{ Username = {Username} }}";
}
