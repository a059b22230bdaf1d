/*
 * Applies one batch of connection edits in two phases. Decide walks every distinct connection and
 * builds a Plan of its new field values, plus lists of vault keys to set and to remove; it reads
 * the vault but never writes it. Apply then journals each touched key's prior value, sends one
 * ApplyBatch, and writes the plans into the connections after snapshotting each one.
 * AffectedCount, PasswordsRemoved and Summary reuse the same rules without writing anything, so
 * the confirmation text agrees with what Apply does. UndoVault replays the journal carried in
 * MultiEditUndo to restore the vault.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Terminal;

namespace DirtyTS.Core.Tree;

/// <summary>Batch-applies a <see cref="MultiEditChanges"/> to a set of connections
/// and reports how; the vault half is reversed with <see cref="UndoVault"/>.</summary>
public static class MultiEdit
{
    /// <summary>The port a <i>protocol change</i> snaps to — not a general default for a
    /// protocol, which is why it is not a method on <see cref="ConnectionTypes"/>.</summary>
    public static int? DefaultPort(ConnectionType type)=>type switch
        {
            ConnectionType.Ssh=>22,
            ConnectionType.Rdp=>3389,
            _=>null,
        };


    /// <summary>How many connections a batch would touch: each connection at most once,
    /// however many times it appears in <paramref name="connections"/>. Colour touches
    /// every connection; otherwise the network fields touch only network connections and
    /// the font fields only connections that are terminals once the change is in.</summary>
    public static int AffectedCount(MultiEditChanges changes,IReadOnlyList<Connection> connections)
    {
        if (changes.IsEmpty) return 0;
        // Distinct makes a connection listed twice count once.
        var distinct=connections.Distinct();
        // This counts connections the fields apply to, not connections whose values end up
        // different. Setting port 22 on an SSH connection already on 22 still counts here, while
        // Apply leaves it out of its plans.
        return changes.Color is not null
            ?distinct.Count()
            :distinct.Count(c=>(changes.TouchesNet&&ConnectionTypes.IsNetwork(c.Type))
                ||(changes.TouchesFont&&ConnectionTypes.IsTerminal(TypeAfter(changes,c))));
    }



    /// <summary>The protocol a connection would have once <paramref name="changes"/>
    /// is in — its current <i>Type</i> unless this batch changes it, and even then
    /// only a network connection's.</summary>
    public static ConnectionType TypeAfter(MultiEditChanges changes,Connection c)=>
        ConnectionTypes.IsNetwork(c.Type)?changes.Type??c.Type:c.Type;

    /// <summary>The font family a connection sets itself, trimmed, or <i>null</i> if it
    /// sets none.</summary>
    internal static string? OwnFamily(TerminalFont? font)=>
        string.IsNullOrWhiteSpace(font?.Family)?null:font.Family.Trim();

    /// <summary>The font size a connection sets itself, or <i>null</i> if it sets none
    /// or the stored size is not a finite number.</summary>
    internal static double? OwnSize(TerminalFont? font)=>
        font?.Size is { } size&&double.IsFinite(size)?size:null;

    /// <summary>How many stored passwords <see cref="Apply"/> would remove for the
    /// selection's connections. <paramref name="vault"/> is never written to.</summary>
    public static int PasswordsRemoved(
        MultiEditChanges changes,IReadOnlyList<Connection> connections,ICredentialVault vault)
    {
        if (changes.Credential is null) return 0;
        // Runs the full Decide pass so the count matches Apply. The remove list holds both cleared
        // own passwords and the passwords of own credentials that the batch replaces or drops.
        var decision=Decide(changes,connections.Distinct().ToList(),vault);
        return decision.Removes.Count;
    }

    /// <summary>The one-line <c>Will change … on … connections and remove …</c> text
    /// the confirmation box shows before <see cref="Apply"/> is called. Every count
    /// comes from <see cref="AffectedCount"/> and <see cref="PasswordsRemoved"/>.
    /// <paramref name="vault"/> is never written to.</summary>
    public static string Summary(
        MultiEditChanges changes,IReadOnlyList<Connection> connections,ICredentialVault vault)
    {
        // Plural(1,"connection") gives "1 connection"; Plural(3,"connection") gives "3
        // connections".
        string Plural(int n,string noun)=>$"{n} {noun}{(n==1?"":"s")}";
        var names=changes.FieldNames();
        if (names.Count==0) return "Nothing changed yet.";
        // Joins with commas and a final "and", so ["a","b","c"] becomes "a, b and c" and ["a","b"]
        // becomes "a and b".
        var joined=names.Count==1?names[0]
            :string.Join(", ",names.Take(names.Count-1))+" and "+names[^1];
        int n=AffectedCount(changes,connections),removed=PasswordsRemoved(changes,connections,vault);
        var removal=removed==0?"":" and remove "+Plural(removed,"stored password");
        return $"Will change {joined} on {Plural(n,"connection")}{removal}.";
    }

    /// <summary>Writes <paramref name="changes"/> into every connection in
    /// <paramref name="connections"/> (distinct by reference, so a connection listed
    /// twice is still only changed once).
    /// <para>Every connection is decided before anything is written. The vault gets at
    /// most one <see cref="ICredentialVault.ApplyBatch"/> call, and only when a key is
    /// set or removed; the value each key held before is journalled first, once per
    /// distinct key.</para>
    /// <para>Only connections that actually change are rewritten, each after a snapshot
    /// of its prior state is taken for undo.</para>
    /// </summary>
    public static MultiEditUndo Apply(
        MultiEditChanges changes,IReadOnlyList<Connection> connections,ICredentialVault vault)
    {
        // All validation runs before anything is decided, so bad input throws before any vault or
        // connection write.
        if (changes.Type is { } newType&&!ConnectionTypes.IsNetwork(newType))
            throw new ArgumentException("Type can only be changed to SSH or RDP.",nameof(changes));
        if (changes.Port is { Value: { } newPort }&&(newPort<1||newPort>65535))
            throw new ArgumentOutOfRangeException(nameof(changes),"Port must be 1–65535 or blank.");
        // Sizes must be whole numbers from 6 to 48, so 12.5 and 5 both throw.
        if (changes.FontSize is { Value: { } newSize }&&(newSize<TerminalFonts.MinSize||newSize>TerminalFonts.MaxSize||newSize!=Math.Floor(newSize)))
            throw new ArgumentOutOfRangeException(nameof(changes),"Font size must be a whole number 6–48 or blank.");

        var targets=connections.Distinct().ToList();

        // Counts distinct targets the network fields skip because they are not network
        // connections. Both counts are handed to MultiEditUndo.
        int nonNetworkSkipped=changes.TouchesNet?targets.Count(c=>!ConnectionTypes.IsNetwork(c.Type)):0;
        // Counts distinct targets the font fields skip because they will not be terminals once the
        // type change is in.
        int rdpSkipped=changes.TouchesFont?targets.Count(c=>!ConnectionTypes.IsTerminal(TypeAfter(changes,c))):0;

        var (plans,sets,removes)=Decide(changes,targets,vault);

        // Each prior value is read before ApplyBatch runs, so the journal holds pre-batch values.
        // The ordinal set keeps a key listed more than once to a single journal entry.
        var journal=new List<(string Key,string? Prior)>();
        var journalled=new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in sets.Select(x=>x.Key).Concat(removes))
            if (journalled.Add(key)) journal.Add((key,vault.Get(key)));
        // Both sets and removes feed the journal, so an empty journal means no key changes and the
        // vault is not called.
        if (journal.Count>0) vault.ApplyBatch(sets,removes);

        var snapshots=new List<MultiEditUndo.Snapshot>();
        foreach (var plan in plans)
        {
            var c=plan.Connection;
            // Username is stored on its own because the Own case reuses the existing Credential
            // object and renames it in place below. Keeping only the object reference would lose
            // the old name.
            snapshots.Add(new MultiEditUndo.Snapshot(c,c.Color,c.Type,c.Port,c.InheritCredential,
                c.SavedCredentialId,c.OwnCredential,c.OwnCredential?.Username,c.Font));
            c.Color=plan.Color;
            c.Type=plan.Type;
            c.Port=plan.Port;
            c.InheritCredential=plan.InheritCredential;
            c.SavedCredentialId=plan.SavedCredentialId;
            c.OwnCredential=plan.OwnCredential;
            if (plan.OwnCredential is not null) plan.OwnCredential.Username=plan.OwnUsername;
            c.Font=plan.Font;
        }
        return new MultiEditUndo(plans.Select(x=>x.Connection).ToList(),nonNetworkSkipped,rdpSkipped,snapshots,journal);
    }

    private sealed record Plan(Connection Connection,string Color,ConnectionType Type,int? Port,
        bool InheritCredential,Guid? SavedCredentialId,Credential? OwnCredential,string? OwnUsername,
        TerminalFont? Font);
    private sealed record Decision(List<Plan> Plans,List<KeyValuePair<string,string>> Sets,
        List<string> Removes);

    // Every connection must be decided here before ANY of the batch is written, or
    // a later connection's rule could read a vault state an earlier one already
    // changed.
    private static Decision Decide(
        MultiEditChanges changes,List<Connection> targets,ICredentialVault vault)
    {
        var plans=new List<Plan>();
        var sets=new List<KeyValuePair<string,string>>();
        var removes=new List<string>();
        foreach (var source in targets)
        {
            // A non-null change wrapper means "set to Value", which is different from leaving the
            // field unchanged. Port works the same way, where a null Value clears the port.
            string color=changes.Color is { } colorChange?colorChange.Value:source.Color;

            var type=source.Type;
            int? port=source.Port;
            bool inherit=source.InheritCredential;
            var sid=source.SavedCredentialId;
            var own=source.OwnCredential;
            var ownUsername=own?.Username;
            var font=source.Font;

            bool vaultWroteOther=false;
            // Protocol, port and credential edits reach only network connections. Other
            // connections keep these fields as they are.
            if (ConnectionTypes.IsNetwork(source.Type))
            {
                if (changes.Type is { } newT) type=newT;
                if (changes.Port is { } portChange) port=portChange.Value;
                else if (type!=source.Type&&port is {} p&&p==DefaultPort(source.Type)) port=null;
                switch (changes.Credential)
                {
                    case null:
                        break;
                    case CredentialChange.FromFolder:
                        inherit=true;
                        sid=null;
                        own=null;
                        break;
                    case CredentialChange.Saved saved:
                        own=null;
                        sid=saved.Id;
                        inherit=false;
                        break;
                    case CredentialChange.Own newOwn:
                        inherit=false;
                        sid=null;
                        // An existing own credential is reused, so its Id and vault key stay the
                        // same. A new one is created only when the connection has none.
                        own??=new Credential{Name=source.Name};
                        ownUsername=newOwn.Username;
                        var pwKey=VaultKeys.Password(own.Id);
                        // A freshly created credential has nothing stored yet, so the vault is
                        // read only when the connection already had an own credential.
                        var current=source.OwnCredential is null?null:vault.Get(pwKey);
                        // A null password removes a stored value only when the connection was
                        // inheriting before; otherwise the stored password is left alone.
                        if (newOwn.Password is null)
                        {
                            if (source.InheritCredential&&current is not null)
                            {
                                removes.Add(pwKey);
                                vaultWroteOther=true;
                            }
                        }
                        else if (newOwn.Password.Length>0)
                        {
                            // An unchanged password adds no set, so the connection is not marked
                            // as changed by the vault alone.
                            if (!string.Equals(newOwn.Password,current,StringComparison.Ordinal))
                            {
                                sets.Add(new KeyValuePair<string,string>(pwKey,newOwn.Password));
                                vaultWroteOther=true;
                            }
                        }
                        else if (current is not null)
                        {
                            removes.Add(pwKey);
                            vaultWroteOther=true;
                        }
                        break;
                    default:
                        break;
                }
                // FromFolder and Saved drop the own credential, which makes the Id differ here.
                // Its stored password, if any, is queued for removal.
                if (source.OwnCredential is {} oldOwn&&oldOwn.Id!=own?.Id
                    &&vault.Get(VaultKeys.Password(oldOwn.Id))is not null)
                {
                    removes.Add(VaultKeys.Password(oldOwn.Id));
                    vaultWroteOther=true;
                }
            }

            // Both font fields null collapses to one <i>no font at all</i> state.
            if (ConnectionTypes.IsTerminal(type)&&changes.TouchesFont)
            {
                // A blank or whitespace family in the change becomes null, which clears the
                // family.
                var family=changes.FontFamily is {} fam
                    ?(string.IsNullOrWhiteSpace(fam.Value)?null:fam.Value.Trim())
                    :OwnFamily(source.Font);
                var size=changes.FontSize is {} fs?fs.Value:OwnSize(source.Font);
                // A new font object is made only when the effective family or size differs. For
                // example, " Mono " size 12 with a size-14 change becomes Mono at 14. The same
                // change to 12 keeps the original reference, so the font does not count as
                // changed.
                font=family!=OwnFamily(source.Font)||size!=OwnSize(source.Font)
                    ?(family is null&&size is null?null:new TerminalFont{Family=family,Size=size})
                    :font;
            }

            // Reference comparisons work because Decide assigns a new own or font object only when
            // it changes one. The username is compared with the reused object's current name.
            bool changed=vaultWroteOther
                ||!string.Equals(color,source.Color,StringComparison.Ordinal)
                ||type!=source.Type||port!=source.Port||inherit!=source.InheritCredential
                ||sid!=source.SavedCredentialId||!ReferenceEquals(own,source.OwnCredential)
                ||!ReferenceEquals(font,source.Font)
                ||(own is not null
                    &&!string.Equals(ownUsername,own.Username,StringComparison.Ordinal));
            if (changed)
                plans.Add(new Plan(source,color,type,port,inherit,sid,own,ownUsername,font));
        }
        return new Decision(plans,sets,removes);
    }

    // Puts the journalled vault values back in one batch: keys that held a value get
    // it again, keys that held none are removed. File and decryption failures are
    // ignored.
    internal static void UndoVault(
        ICredentialVault vault,IReadOnlyList<(string Key,string? Prior)> journal)
    {
        if (journal.Count==0) return;
        // A journal of [("k1","x"),("k2",null)] sets k1 back to "x" and removes k2.
        var sets=journal.Where(j=>j.Prior!=null).Select(j=>new KeyValuePair<string,string>(j.Key,j.Prior!)).ToList();
        var removes=journal.Where(j=>j.Prior==null).Select(j=>j.Key).ToList();
        // Only these three failure kinds are swallowed, leaving the vault as it was with no error
        // raised. Any other exception propagates.
        try { vault.ApplyBatch(sets,removes); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException) {}
    }
}
