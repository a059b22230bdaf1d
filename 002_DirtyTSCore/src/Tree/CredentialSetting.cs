/*
 * Describes where a connection's credential comes from as one of three nested records; the private
 * constructor allows no other subclasses.
 */
using DirtyTS.Core.Model;

namespace DirtyTS.Core.Tree;

public abstract record CredentialSetting
{
    private CredentialSetting() { }

    /// <summary>
    /// Inheriting wins over an own credential; otherwise the result is Saved, whose Id may be null.
    /// </summary>
    internal static CredentialSetting Of(Connection c) => c switch
    {
        { InheritCredential: true } => new FromFolder(),
        { OwnCredential: {} own } => new Own(own.Username),
        _ => new Saved(c.SavedCredentialId),
    };

    public sealed record FromFolder : CredentialSetting;
    public sealed record Saved(Guid? Id) : CredentialSetting;
    public sealed record Own(string? Username) : CredentialSetting;
}
