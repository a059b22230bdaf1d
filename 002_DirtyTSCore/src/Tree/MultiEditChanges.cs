/*
 * Describes a bulk edit as six independently nullable slots, and keeps what is needed to reverse
 * it. The commit reads MultiEditChanges: IsEmpty says there is nothing to do, TouchesNet and
 * TouchesFont decide which rows are refused or only partly changed, and FieldNames lists the
 * touched fields for messages. MultiEditUndo carries the commit's results, a snapshot per changed
 * row and a vault journal. Rollback writes every snapshot back onto the live connections first,
 * then hands the journal to MultiEdit.UndoVault.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;

namespace DirtyTS.Core.Tree;

/// <summary>
/// What a multi-select edit panel wants to change across a block of selected
/// connections. Each property is three-state: <c>null</c> = "don't touch that
/// field on any of them" (the panel showed it as mixed/unchanged), a value =
/// "set every selected connection to this".
///
/// Net and font are split for two reasons: (a) a connection-string
/// (non-network) connection keeps its own Host/Port/User/Password inside the
/// string, so it must NOT be silently blanked just because the operator
/// retyped a network one's fields; and (b) <see cref="MultiEdit.Apply"/>
/// counts Net changes on connection-string rows, and font changes on
/// connection-string/RDP rows, as skipped.
///
/// Credential is three-way:
/// <see cref="CredentialChange.Own"/> puts the same own username/password on
/// every selected row, <see cref="CredentialChange.Saved"/> points every row at
/// the one shared credential-library entry by Id,
/// <see cref="CredentialChange.FromFolder"/> switches every row to the
/// whole-tree default.
/// </summary>
public sealed record MultiEditChanges
{
    /// <summary>Color change, null = leave each selected connection's color alone.</summary>
    public ColorChange? Color { get; init; }

    /// <summary>Type change, null = leave alone.</summary>
    public ConnectionType? Type { get; init; }

    /// <summary>Port change (network rows only), null = leave alone.</summary>
    public PortChange? Port { get; init; }

    /// <summary>
    /// Credential change (network rows only). Null = leave each row's own
    /// credential fields alone.
    /// </summary>
    public CredentialChange? Credential { get; init; }

    /// <summary>Font family change (connection-string rows are counted as skipped), null = leave alone.</summary>
    public FontFamilyChange? FontFamily { get; init; }

    /// <summary>Font size change (connection-string rows skipped), null = leave alone.</summary>
    public FontSizeChange? FontSize { get; init; }

    /// <summary>True when every field is still untouched, i.e. every row's slot is null.</summary>
    public bool IsEmpty => Color is null && Type is null && Port is null && Credential is null
                           && FontFamily is null && FontSize is null;

    /// <summary>
    /// True if this edit touches any network-bound field (type, port, or
    /// credentials) that a ConnectionString-typed connection stores inside the
    /// string itself. Drives the blanket commit refusal.
    /// </summary>
    internal bool TouchesNet => Type is not null || Port is not null || Credential is not null;

    /// <summary>
    /// True if this edit touches any font field that an RDP connection (and, by
    /// the same rule, a connection-string connection) can't hold — counted in
    /// <see cref="MultiEditUndo.RdpSkipped"/>, never written to such a row.
    /// </summary>
    internal bool TouchesFont => FontFamily is not null || FontSize is not null;

    /// <summary>
    /// The names of the fields this edit actually touches, in the fixed order
    /// Color, Type, Port, Credential, Font family, Font size — so a message can
    /// name the fields (e.g. "Type, Port, Credential") rather than refusing vaguely.
    /// </summary>
    public IReadOnlyList<string> FieldNames()
    {
        // Each check adds at most one name, so the list holds zero to six entries in the fixed
        // order. An edit that sets only Port and FontSize gives ["Port", "Font size"]. An empty
        // edit gives an empty list, not null.
        var names = new List<string>();
        if (Color is not null) names.Add("Color");
        if (Type is not null) names.Add("Type");
        if (Port is not null) names.Add("Port");
        if (Credential is not null) names.Add("Credential");
        if (FontFamily is not null) names.Add("Font family");
        if (FontSize is not null) names.Add("Font size");
        return names;
    }
}

/// <summary>
/// The pure-model outcome of a <see cref="MultiEdit.Apply"/> call:
/// which connections were actually changed, how many selected rows the commit
/// skipped, and the <see cref="Rollback"/> the host hands to its own
/// model-level undo record so the changed rows can be reverted.
/// </summary>
public sealed class MultiEditUndo
{
    /// <summary>
    /// Holds one snapshot per changed row, captured before the edit ran. Rollback writes them back
    /// in list order.
    /// </summary>
    private readonly IReadOnlyList<Snapshot> _snapshots;
    /// <summary>
    /// Pairs of vault key and the value it held before. Rollback never reads it and passes it whole
    /// to MultiEdit.UndoVault.
    /// </summary>
    private readonly IReadOnlyList<(string Key, string? Prior)> _vaultJournal;

    /// <summary>
    /// Internal, so only code in this assembly builds an undo record. The lists are kept as the
    /// same references that were passed in, so later changes to them would show up in Rollback.
    /// </summary>
    internal MultiEditUndo(
        IReadOnlyList<Connection> changed,
        int nonNetworkSkipped,
        int rdpSkipped,
        IReadOnlyList<Snapshot> snapshots,
        IReadOnlyList<(string Key, string? Prior)> vaultJournal)
    {
        Changed = changed;
        NonNetworkSkipped = nonNetworkSkipped;
        RdpSkipped = rdpSkipped;
        _snapshots = snapshots;
        _vaultJournal = vaultJournal;
    }

    /// <summary>The live connection objects that were actually modified.</summary>
    public IReadOnlyList<Connection> Changed { get; }

    /// <summary>
    /// Selected connections the commit counted but did not change at all.
    /// </summary>
    public int NonNetworkSkipped { get; }

    /// <summary>
    /// Changed connections where only SOME of the selected edit applied — font
    /// fields asked for on an RDP or connection-string row.
    /// </summary>
    public int RdpSkipped { get; }

    /// <summary>
    /// Undoes what this edit changed: property slots first (each
    /// <see cref="Snapshot"/>, all of them, before any vault write), then the
    /// vault side via <see cref="MultiEdit.UndoVault"/>.
    /// </summary>
    /// <remarks>
    /// <para>The snapshot restores the <see cref="Connection.OwnCredential"/>
    /// reference each row pointed at before, together with that credential's
    /// username; vault entries written by the edit are rolled back via
    /// <see cref="MultiEdit.UndoVault"/>.</para>
    /// <para><c>vault</c> stays a parameter: the host is the thing that knows
    /// where the tree's vault is; this class doesn't.</para>
    /// </remarks>
    public void Rollback(ICredentialVault vault)
    {
        foreach (var snapshot in _snapshots)
        {
            // Every captured slot is assigned back unconditionally, nulls included. A slot that
            // was empty before the edit is emptied again rather than left at the edited value.
            var c = snapshot.Connection;
            c.Color = snapshot.Color;
            c.Type = snapshot.Type;
            c.Port = snapshot.Port;
            // Restoring both flags together returns the row to its earlier credential source,
            // whichever of the two the edit changed.
            c.InheritCredential = snapshot.InheritCredential;
            c.SavedCredentialId = snapshot.SavedCredentialId;
            c.OwnCredential = snapshot.OwnCredential;
            // The username is written onto the restored Credential object itself, so that object
            // ends with the captured username even if it was altered in place. A row that had no
            // own credential skips this step, and its OwnUsername goes unused. The password is not
            // in the snapshot and is reverted only through the vault step.
            if (snapshot.OwnCredential is not null)
            {
                snapshot.OwnCredential.Username = snapshot.OwnUsername;
            }
            c.Font = snapshot.Font;
        }

        // Runs only after every snapshot has been applied. By then the vault entries are reverted
        // while the rows already point back at their earlier credentials.
        MultiEdit.UndoVault(vault, _vaultJournal);
    }

    /// <summary>One changed row's raw property-slot state, captured before the edit ran.</summary>
    internal sealed record Snapshot(
        Connection Connection,
        string? Color,
        ConnectionType Type,
        int? Port,
        bool InheritCredential,
        Guid? SavedCredentialId,
        Credential? OwnCredential,
        string? OwnUsername,
        TerminalFont? Font);
}
