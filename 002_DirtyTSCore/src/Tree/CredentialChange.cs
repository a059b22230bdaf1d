/*
 * Models the Credential section's choice as a closed set of three records. Because of the private
 * constructor, only Own, FromFolder and Saved can derive, so code that matches on them covers
 * every case.
 */
namespace DirtyTS.Core.Tree;

/// <summary>
/// What the multi-edit panel's Credential section asked for. Mutually
/// exclusive per application, mirroring
/// <c>Connection.InheritCredential</c>/<c>SavedCredentialId</c>'s own
/// resting exclusivity.
/// </summary>
public abstract record CredentialChange
{
    /// <summary>
    /// Private, so no type outside this record can inherit from it. The nested records can, because
    /// they are declared inside it.
    /// </summary>
    private CredentialChange()
    {
    }

    /// <summary>
    /// Sets each changed row to <c>InheritCredential = false</c>, stamps the
    /// same own username on it, and makes the commit write the password into
    /// the vault under that row's generated <c>__own__</c> key.
    /// </summary>
    public sealed record Own(string Username, string Password) : CredentialChange
    {
        /// <summary>Shows the username only; the password never appears in text output.</summary>
        public override string ToString() => "Own { Username = " + Username + " }";
    }

    /// <summary>
    /// Points every changed row's <c>InheritCredential</c> back to true (the
    /// whole-tree default) and clears any per-row saved credential
    /// reference — "switch this block to the global default".
    /// </summary>
    public sealed record FromFolder : CredentialChange;

    /// <summary>
    /// Points every changed row at one shared credential-library entry by its
    /// stable <see cref="System.Guid"/> — never the library's changeable
    /// <c>Title</c>.
    /// </summary>
    public sealed record Saved(Guid? Id) : CredentialChange;
}
