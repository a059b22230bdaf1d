/*
 * Decides between what the tree holds for a connection and what the user typed at its prompt.
 */
namespace DirtyTS.Core.Secrets;

/// <summary>Which of the tree's and the typed credential a session uses.</summary>
public static class CredentialPrecedence
{
    /// <summary>
    /// The credential to use, and the prompted one still worth keeping. The typed username and
    /// password win while the tree's credential is still the one the prompt saw (its
    /// <see cref="PromptedCredential.Baseline"/>); domain, key and passphrase always come from the
    /// tree. Once the tree's credential has changed, it is what the user chose since, so the typed
    /// values are dropped.
    /// </summary>
    public static (ResolvedCredential, PromptedCredential?) Choose(ResolvedCredential resolved, PromptedCredential? prompted)
    {
        if (prompted is null || resolved != prompted.Baseline) return (resolved, null);
        return (resolved with { Username = prompted.Username, Password = prompted.Password }, prompted);
    }
}
