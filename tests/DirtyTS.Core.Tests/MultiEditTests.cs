/*
 * Covers MultiEdit, which applies one set of optional field changes to many connections and
 * returns an undo that can roll them back, vault included. The tests check the Summary sentence
 * and the password-removal count shown before applying, and validation that throws before anything
 * is written. They also cover how a credential change treats own, inherited and saved credentials
 * and their stored passwords, and how a type change keeps or resets ports. Further tests show that
 * fonts reach terminals only and that rollback restores fields even when the vault refuses writes.
 * The last shows how MultiEditState pools each field into one value or "mixed". FakeVault's Values
 * and Batches show what reached the vault.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Tree;

namespace DirtyTS.Core.Tests;

/// <summary>One edit applied to many connections at once, and its undo.</summary>
public sealed class MultiEditTests
{
    [Fact]
    public void Edit_applies_to_copies_of_the_selection_and_rolls_back_with_the_vault()
    {
        var ssh = new Connection { Name = "s", Type = ConnectionType.Ssh, Port = 22, InheritCredential = true };
        var rdp = new Connection { Name = "r", Type = ConnectionType.Rdp, Port = 3390 };
        var local = new Connection { Name = "l", Type = ConnectionType.Local };
        var vault = new FakeVault();
        var changes = new MultiEditChanges
        {
            Color = new ColorChange("#00FF00"),
            Type = ConnectionType.Rdp,
            Credential = new CredentialChange.Own("bob", "pw"),
        };
        // As the tree does: the edit goes to snapshots, which replace the live nodes once saved.
        var copies = new[] { ssh, rdp, local }.Select(TreeCopy.Snapshot).ToList();

        // Only the fields that are set are named, in the order Color, Type, Credential, and all
        // three copies are counted.
        Assert.Equal("Will change Color, Type and Credential on 3 connections.", MultiEdit.Summary(changes, copies, vault));
        var undo = MultiEdit.Apply(changes, copies, vault);

        Assert.Equal(copies, undo.Changed);
        // The Local copy is counted as non-network and keeps its type and lack of credential, yet
        // it still takes the colour, so Changed lists all three.
        Assert.Equal(1, undo.NonNetworkSkipped);
        var (s, r, l) = (copies[0], copies[1], copies[2]);
        // Port 22 was SSH's default, so the change to RDP clears it. Inheriting is switched off
        // and an own credential for bob is created.
        Assert.Equal((ConnectionType.Rdp, (int?)null, false, "bob"), (s.Type, s.Port, s.InheritCredential, s.OwnCredential!.Username));
        Assert.Equal(3390, r.Port);   // not the default of its type: kept
        // Each changed connection gets its own credential with its own vault entry.
        Assert.Equal("pw", vault.Get(VaultKeys.Password(s.OwnCredential.Id)));
        Assert.Equal("pw", vault.Get(VaultKeys.Password(r.OwnCredential!.Id)));
        Assert.Equal(("#00FF00", ConnectionType.Local, (Credential?)null), (l.Color, l.Type, l.OwnCredential));
        Assert.Equal((ConnectionType.Ssh, (string?)null), (ssh.Type, ssh.Color));   // the live node is untouched

        // Rollback restores every field on the copies and removes both new passwords, leaving the
        // vault empty.
        undo.Rollback(vault);

        Assert.Equal((ConnectionType.Ssh, (int?)22, true, (Credential?)null, (string?)null),
                     (s.Type, s.Port, s.InheritCredential, s.OwnCredential, s.Color));
        Assert.Null(r.OwnCredential);
        Assert.Null(l.Color);
        Assert.Empty(vault.Values);
    }

    [Fact]
    public void Invalid_changes_throw_before_anything_is_written()
    {
        var c = new Connection { Type = ConnectionType.Ssh, Color = "#111111" };
        var vault = new FakeVault();

        // Changing to Local while also setting a credential is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => MultiEdit.Apply(
            new MultiEditChanges { Type = ConnectionType.Local, Credential = new CredentialChange.Own("u", "p") }, [c], vault));
        // 65536 is one past the highest TCP port, 65535.
        Assert.Throws<ArgumentOutOfRangeException>(() => MultiEdit.Apply(
            new MultiEditChanges { Port = new PortChange(65536), Credential = new CredentialChange.Own("u", "p") }, [c], vault));
        // The font size 12.5 is refused even though the colour change beside it is valid.
        Assert.Throws<ArgumentOutOfRangeException>(() => MultiEdit.Apply(
            new MultiEditChanges { FontSize = new FontSizeChange(12.5), Color = new ColorChange(null) }, [c], vault));

        // No batch reached the vault and the connection kept its colour and its empty credential,
        // so validation ran before any write.
        Assert.Equal(0, vault.Batches);
        Assert.Equal(("#111111", (Credential?)null), (c.Color, c.OwnCredential));
    }

    /// <summary>
    /// Each row gives whether the connection was inheriting, the password given, the stored value
    /// expected afterwards, and how many connections count as changed.
    /// </summary>
    [Theory]
    [InlineData(false, null, "old", 0)]    // no password given: the stored one stays
    [InlineData(false, "", null, 1)]       // cleared
    [InlineData(false, "old", "old", 0)]   // the same password: nothing to write
    [InlineData(false, "new", "new", 1)]
    [InlineData(true, null, null, 1)]      // was inheriting: a leftover stored password goes
    public void Own_credential_password_is_kept_cleared_or_replaced(bool inheriting, string? password, string? stored, int changed)
    {
        var own = new Credential { Name = "c", Username = "bob" };
        var c = new Connection { Type = ConnectionType.Ssh, OwnCredential = own, InheritCredential = inheriting };
        var vault = new FakeVault();
        vault.Set(VaultKeys.Password(own.Id), "old");

        // The username stays bob, so only the password and the inherit flag decide whether the
        // connection changes.
        var undo = MultiEdit.Apply(new MultiEditChanges { Credential = new CredentialChange.Own("bob", password!) }, [c], vault);

        Assert.Equal(stored, vault.Get(VaultKeys.Password(own.Id)));
        Assert.Equal(changed, undo.Changed.Count);
        // The existing own credential object is reused, never replaced.
        Assert.Same(own, c.OwnCredential);
    }

    [Fact]
    public void Rollback_restores_the_same_credential_its_user_name_and_its_password()
    {
        var own = new Credential { Name = "c", Username = "bob" };
        var c = new Connection { Type = ConnectionType.Rdp, OwnCredential = own };
        var vault = new FakeVault();
        vault.Set(VaultKeys.Password(own.Id), "old");

        var undo = MultiEdit.Apply(new MultiEditChanges { Credential = new CredentialChange.Own("alice", "new") }, [c], vault);
        Assert.Equal(("alice", "new"), (own.Username, vault.Get(VaultKeys.Password(own.Id))));
        undo.Rollback(vault);

        Assert.Same(own, c.OwnCredential);
        // Rollback restores the user name on the same object and writes the old password back.
        Assert.Equal(("bob", "old"), (own.Username, vault.Get(VaultKeys.Password(own.Id))));
    }

    [Fact]
    public void Switching_to_the_folder_or_a_saved_credential_drops_the_own_one_and_its_password()
    {
        var shared = Guid.NewGuid();
        var own = new Credential { Name = "c", Username = "bob" };
        var fromFolder = new Connection { Type = ConnectionType.Ssh, OwnCredential = own };
        var saved = new Connection { Type = ConnectionType.Ssh, SavedCredentialId = Guid.NewGuid() };
        var local = new Connection { Type = ConnectionType.Local };
        var vault = new FakeVault();
        vault.Set(VaultKeys.Password(own.Id), "old");
        var folder = new MultiEditChanges { Credential = new CredentialChange.FromFolder(), FontSize = new FontSizeChange(14) };

        // Only fromFolder has an own credential with a stored password; local has none, so the
        // count is one.
        Assert.Equal(1, MultiEdit.PasswordsRemoved(folder, [fromFolder, local], vault));
        // Connections are counted once each: fromFolder is listed twice, yet the sentence says two
        // connections.
        Assert.Equal("Will change Credential and Font size on 2 connections and remove 1 stored password.",
                     MultiEdit.Summary(folder, [fromFolder, local, fromFolder], vault));
        // With no field set, Summary returns a fixed sentence instead of naming zero fields.
        Assert.Equal("Nothing changed yet.", MultiEdit.Summary(new MultiEditChanges(), [local], vault));
        MultiEdit.Apply(folder, [fromFolder], vault);
        MultiEdit.Apply(new MultiEditChanges { Credential = new CredentialChange.Saved(shared) }, [saved], vault);

        // Choosing the folder turns inheritance on and clears both the own and the saved
        // credential, and the own password leaves the vault.
        Assert.Equal((true, (Credential?)null, (Guid?)null), (fromFolder.InheritCredential, fromFolder.OwnCredential, fromFolder.SavedCredentialId));
        Assert.Null(vault.Get(VaultKeys.Password(own.Id)));
        // Choosing a saved credential replaces the old ID and leaves inheritance off.
        Assert.Equal((false, shared), (saved.InheritCredential, saved.SavedCredentialId));
    }

    [Fact]
    public void A_type_change_keeps_a_port_that_is_not_the_old_types_default_and_a_given_port_wins()
    {
        var custom = new Connection { Type = ConnectionType.Ssh, Port = 2222 };
        var given = new Connection { Type = ConnectionType.Rdp, Port = 3389 };
        var vault = new FakeVault();

        // 2222 is not SSH's default, so it survives the change to RDP.
        MultiEdit.Apply(new MultiEditChanges { Type = ConnectionType.Rdp }, [custom], vault);
        // A port given in the same change overrides whatever the type change would do to the old
        // one.
        MultiEdit.Apply(new MultiEditChanges { Type = ConnectionType.Ssh, Port = new PortChange(2200) }, [given], vault);

        Assert.Equal((ConnectionType.Rdp, (int?)2222), (custom.Type, custom.Port));
        Assert.Equal((ConnectionType.Ssh, (int?)2200), (given.Type, given.Port));
    }

    [Fact]
    public void Font_changes_reach_terminals_only_and_an_unchanged_font_is_no_change()
    {
        var ssh = new Connection { Type = ConnectionType.Ssh, Font = new TerminalFont { Family = " Mono ", Size = 12 } };
        var becomesRdp = new Connection { Type = ConnectionType.Ssh };
        var rdp = new Connection { Type = ConnectionType.Rdp };
        var same = new Connection { Type = ConnectionType.Local, Font = new TerminalFont { Family = "Mono", Size = 14 } };
        var vault = new FakeVault();

        // The RDP connection is skipped and counted. same already has size 14, so it does not
        // change, and ssh's family " Mono " comes back trimmed.
        var undo = MultiEdit.Apply(new MultiEditChanges { FontSize = new FontSizeChange(14) }, [ssh, rdp, same], vault);
        // The type becomes RDP in the same edit, so the font change is skipped for it and its font
        // stays null.
        var typed = MultiEdit.Apply(new MultiEditChanges { Type = ConnectionType.Rdp, FontFamily = new FontFamilyChange("  ") }, [becomesRdp], vault);
        // A blank family together with a null size clears the whole font, which counts as one
        // change.
        var cleared = MultiEdit.Apply(new MultiEditChanges { FontFamily = new FontFamilyChange(" "), FontSize = new FontSizeChange(null) }, [same], vault);

        Assert.Equal(new TerminalFont { Family = "Mono", Size = 14 }, undo.Changed.Single().Font);
        Assert.Same(ssh, undo.Changed.Single());
        Assert.Equal(1, undo.RdpSkipped);
        Assert.Equal((1, (TerminalFont?)null), (typed.RdpSkipped, becomesRdp.Font));
        Assert.Null(same.Font);   // both parts blank: no font of its own at all
        Assert.Single(cleared.Changed);
    }

    [Fact]
    public void Rollback_puts_the_fields_back_even_when_the_vault_cannot_be_written()
    {
        var c = new Connection { Type = ConnectionType.Ssh, InheritCredential = true };
        var vault = new FakeVault();
        var undo = MultiEdit.Apply(new MultiEditChanges { Credential = new CredentialChange.Own("u", "p") }, [c], vault);
        // From here on, every vault write throws.
        vault.FailWrites = true;

        undo.Rollback(vault);

        // The fields still come back although removing the password from the vault failed.
        Assert.Equal((true, (Credential?)null), (c.InheritCredential, c.OwnCredential));
    }

    [Fact]
    public void State_pools_each_field_over_the_connections_it_applies_to()
    {
        var shared = Guid.NewGuid();
        // The SSH and RDP connections sit on their types' default ports and share one saved
        // credential; the serial connection has neither.
        var state = MultiEditState.From(
        [
            new Connection { Type = ConnectionType.Ssh, Port = 22, Color = "#111111", SavedCredentialId = shared, Font = new() { Size = 12 } },
            new Connection { Type = ConnectionType.Rdp, Port = 3389, Color = "#222222", SavedCredentialId = shared },
            new Connection { Type = ConnectionType.Serial, Font = new() { Size = 12, Family = "Mono" } },
        ]);

        // Serial counts as non-network, and one of the three is RDP.
        Assert.Equal((3, 1, 1), (state.Count, state.NonNetworkCount, state.RdpCount));
        Assert.True(state.Color.IsMixed);
        Assert.True(state.Type.IsMixed);
        Assert.Equal(new MultiValue<int?>(false, null), state.Port);   // both on their type's default
        // The serial connection has no credential, yet the value is not mixed, because only the
        // two network connections are pooled for it.
        Assert.Equal(new MultiValue<CredentialSetting>(false, new CredentialSetting.Saved(shared)), state.Credential);
        // Both font sizes are 12, so the value is not mixed.
        Assert.Equal(new MultiValue<double?>(false, 12), state.FontSize);   // the RDP one isn't asked
        // The family is null on the SSH font and "Mono" on the serial one, so it is mixed.
        Assert.True(state.FontFamily.IsMixed);
    }
}
