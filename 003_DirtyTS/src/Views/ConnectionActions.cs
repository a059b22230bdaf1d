/*
 * Runs the connection-tree commands: each public method asks the tree view model whether the
 * change is allowed, shows a modal dialog or message box owned by the window that the owner
 * callback returns, and hands the result back to the view model only when the user confirms. The
 * class keeps no state of its own beyond the view model and that callback. Managed nodes are
 * handled apart from the rest: editing one saves only its colour, font and description, while
 * delete and move refuse a selection that contains any managed node.
 */
using System.Windows;
using DirtyTS.Core.Model;
using DirtyTS.Core.Tree;
using DirtyTS.ViewModels;

namespace DirtyTS.Views;

/// <summary>The connection-tree commands, all driven by the <see cref="ConnectionTreeViewModel"/> —
/// which is the one place the managed-tree rules live — so the menu bar and the right-click menu can't disagree
/// about what is allowed. This takes the dialogs and the message boxes that changing the tree needs, and is
/// otherwise the tree's to decide.</summary>
public sealed class ConnectionActions
{
    /// <summary>
    /// This is a callback rather than a Window, so the owner is read each time a dialog opens and
    /// not when this object is built; a null result leaves the dialog without an owner.
    /// </summary>
    private readonly Func<Window?> owner;

    public ConnectionActions(ConnectionTreeViewModel tree, Func<Window?> owner)
    {
        this.owner = owner;
        Tree = tree;
    }

    public ConnectionTreeViewModel Tree { get; }

    private Window? Owner => owner();

    /// <summary>A new connection under <paramref name="parent"/>.</summary>
    public void NewConnection(Folder parent)
    {
        // When the folder cannot take children, the method returns without opening a dialog and
        // gives the caller no signal.
        if (!Tree.AcceptsChildren(parent))
        {
            return;
        }
        var dlg = new ConnectionDialog(Tree, null, parent, false) { Owner = Owner };
        if (dlg.ShowDialog() == true)
        {
            // The parent is read back from the dialog, which receives parent only as a starting
            // point. The last argument is filled only by Duplicate, where it carries the
            // original's id.
            Tree.SaveConnection(dlg.Result, dlg.ParentFolder, dlg.OwnPassword, dlg.KeyPassphrase, null);
        }
    }

    /// <summary>A new folder under <paramref name="parent"/>.</summary>
    public void NewFolder(Folder parent)
    {
        if (!Tree.AcceptsChildren(parent))
        {
            return;
        }
        var dlg = new FolderDialog(Tree, null, parent, false) { Owner = Owner, Title = "New folder" };
        if (dlg.ShowDialog() == true)
        {
            // Unlike NewConnection, the folder is always added under the parent that was passed
            // in, not under a parent read from the dialog.
            Tree.AddFolder(parent, dlg.ToDraft(), dlg.OwnPassword);
        }
    }

    /// <summary>Edit the folder or connection <paramref name="node"/>.</summary>
    public bool Edit(TreeNode node)
    {
        // This is worked out once, before the dialog opens. It is passed to the dialog and then
        // used again to choose how the result is saved.
        bool managed = Tree.IsManaged(node);
        if (node is Folder folder)
        {
            // A folder with no recorded parent is treated as sitting directly under the document
            // root.
            var dlg = new FolderDialog(Tree, folder, Tree.Index.ParentOf(folder.Id) ?? Tree.Document.Root, managed)
            {
                Owner = Owner,
                Title = "Edit folder",
            };
            if (dlg.ShowDialog() != true)
            {
                // Cancelling still returns true. The result only says whether the node was a kind
                // this method handles, so false comes only for a node that is neither a folder nor
                // a connection.
                return true;
            }
            if (managed)
            {
                SaveManagedFolder(folder, dlg.ToDraft());
            }
            else
            {
                Tree.EditFolder(folder, dlg.ToDraft(), dlg.OwnPassword);
            }
            return true;
        }
        if (node is Connection connection)
        {
            var dlg = new ConnectionDialog(Tree, connection, Tree.Index.ParentOf(connection.Id) ?? Tree.Document.Root, managed)
            {
                Owner = Owner,
            };
            if (dlg.ShowDialog() != true)
            {
                return true;
            }
            if (managed)
            {
                SaveManagedConnection(connection.Id, dlg.Result);
            }
            else
            {
                Tree.SaveConnection(dlg.Result, dlg.ParentFolder, dlg.OwnPassword, dlg.KeyPassphrase, null);
            }
            return true;
        }
        return false;
    }

    /// <summary>A managed copy keeps its fields: the edited colour, font and description go back onto
    /// the live node, everything else is untouched.</summary>
    private void SaveManagedConnection(Guid id, Connection edited)
    {
        // If the connection is no longer in the index, or has no parent there, nothing is saved.
        // Edit, by contrast, falls back to the root in that case.
        if (Tree.Index.Find(id) is not Connection live || Tree.Index.ParentOf(id) is not { } parent)
        {
            return;
        }
        // The draft starts from a snapshot of the live node, so every field except the three below
        // keeps its current value. No password or passphrase is passed, so none is changed.
        var draft = TreeCopy.Snapshot(live);
        draft.Color = edited.Color;
        draft.Font = edited.Font;
        draft.Description = edited.Description;
        Tree.SaveConnection(draft, parent, null, null, null);
    }

    /// <summary>A managed folder keeps its name — that is its whole connection to its matching profile — so
    /// only the color, font and description are edited, and the name is left exactly as it is.</summary>
    private void SaveManagedFolder(Folder folder, Folder edited)
    {
        // Only the properties listed in this initializer carry over into the draft. Name, id and
        // all three credential settings come from the live folder; only the three display fields
        // come from the dialog.
        var draft = new Folder
        {
            Id = folder.Id,
            Name = folder.Name,
            Color = edited.Color,
            Description = edited.Description,
            Font = edited.Font,
            SavedCredentialId = folder.SavedCredentialId,
            OwnCredential = folder.OwnCredential,
            InheritCredential = folder.InheritCredential,
        };
        Tree.EditFolder(folder, draft, null);
    }

    /// <summary>The selected connections at once: one dialog, and each field applied only where it was
    /// ticked. Returns false when the selection is not editable that way — fewer than two distinct connections.</summary>
    public bool Edit(IReadOnlyList<TreeNode> nodes)
    {
        // A one-item list goes through the single-node Edit, so one folder is editable here as
        // well.
        if (nodes is [var single])
        {
            return Edit(single);
        }
        // Comparing the count of distinct connections with nodes.Count rejects any folder or any
        // repeated entry. For example, three nodes with one folder give 2 connections, 2 != 3, so
        // the method returns false; an empty list gives 0 and also returns false.
        var connections = nodes.OfType<Connection>().Distinct().ToList();
        if (connections.Count < 2 || connections.Count != nodes.Count)
        {
            return false;
        }
        var dlg = new MultiEditDialog(Tree, connections) { Owner = Owner };
        // OK with no Changes applies nothing, and the method still returns true.
        if (dlg.ShowDialog() == true && dlg.Changes is { } changes)
        {
            Tree.ApplyMultiEdit(changes, connections);
        }
        return true;
    }

    /// <summary>Duplicate the connection or folder <paramref name="node"/> and edit the copy.</summary>
    public bool Duplicate(TreeNode node)
    {
        if (node is Connection connection)
        {
            // If the view model declines to prepare a copy, nothing is shown and the method
            // returns false.
            if (Tree.PrepareDuplicate(connection) is not Connection copy)
            {
                return false;
            }
            // Managed.ParentForCopy decides where the copy must go, depending on the tree index
            // and the WtSyncOn setting, and which original id to record with it.
            var (fixedParent, originalId) = Managed.ParentForCopy(connection, Tree.Index, Tree.WtSyncOn);
            var dlg = new ConnectionDialog(Tree, copy, fixedParent, false) { Owner = Owner };
            if (dlg.ShowDialog() == true)
            {
                Tree.SaveConnection(dlg.Result, dlg.ParentFolder, dlg.OwnPassword, dlg.KeyPassphrase, originalId);
            }
            else
            {
                // Cancelling does not discard the duplicate: the prepared copy is still saved,
                // unchanged, under the fixed parent.
                Tree.SaveConnection(copy, fixedParent, null, null, originalId);
            }
            return true;
        }

        // A duplicated folder belongs where its original is, so it is simply renamed in place.
        return Tree.Duplicate(node) is { } dupe && Edit(dupe);
    }

    /// <summary>Delete the selection — folders take their contents with them — after a single confirmation.</summary>
    public bool Delete(IReadOnlyList<TreeNode> nodes)
    {
        // Only the topmost selected nodes are kept, because deleting a folder already removes its
        // contents; a child selected along with its folder is therefore not deleted twice.
        IReadOnlyList<TreeNode> top = TreeSelection.TopLevel(Tree.Index, nodes.Select(n => n.Id));
        // A selection with a managed node anywhere inside it is refused as a whole, with no
        // message.
        if (top.Count == 0 || Tree.AnyManagedWithin(top))
        {
            return false;
        }
        var question = DeleteText.For(top);
        var answer = MessageBox.Show(Owner, question, "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return false;
        }
        Tree.DeleteNodes(top);
        return true;
    }

    /// <summary>Move the selection to another folder, chosen in the <see cref="MoveToDialog"/> — every selected
    /// item at once, so the dialog and the tree's own move see one selection.</summary>
    public void MoveTo(IReadOnlyList<TreeNode> nodes)
    {
        // An empty selection, or one containing any managed node, returns silently. Unlike Delete,
        // this check looks only at the selected nodes themselves.
        if (nodes.Count == 0 || Tree.AnyManaged(nodes))
        {
            return;
        }
        var dlg = new MoveToDialog(Tree, nodes) { Owner = Owner };
        if (dlg.ShowDialog() == true && dlg.Target is { } target)
        {
            // The view model receives only ids, and every selected node goes to the one target the
            // dialog returned.
            Tree.MoveNodes(nodes.Select(n => n.Id).ToList(), target);
        }
    }

    /// <summary>Forget the trusted SSH host key for <paramref name="c"/>, after a single confirmation.</summary>
    public void ForgetHostKey(Connection c)
    {
        // Direct SSH connections only — port-forward (Tunnel) connections can point at non-SSH targets.
        if (c.Type != ConnectionType.Ssh)
        {
            return;
        }
        // The key is stored per (host, port) in the trust store, so name it that way.
        var hostPort = c.EffectivePort == 22 ? c.Host : $"{c.Host}:{c.EffectivePort}";
        var confirm = MessageBox.Show(
            Owner,
            $"Forget the trusted host key for {hostPort}?\n\nThe next connection will show the server's key and ask you to trust it again. "
            + "Only do this if you know the server's key really changed (for example, it was reinstalled).",
            "Forget host key",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        var removed = Tree.ForgetHostKey(c);
        // Only a result equal to false shows the notice; a successful removal finishes silently.
        if (removed == false)
        {
            MessageBox.Show(Owner, $"No trusted host key was stored for {hostPort}.", "Forget host key", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Open the credential manager for this document.</summary>
    public void ManageCredentials() => new CredentialsDialog(Tree) { Owner = Owner }.ShowDialog();

    /// <summary>Export the tree or a selection of it to a .dtsx file.</summary>
    public void Export() => new ExportDialog(Tree) { Owner = Owner }.ShowDialog();

    /// <summary>Open the application settings, and apply the one that needs a fresh window (the
    /// terminal renderer) then.</summary>
    public void Settings()
    {
        // Settings need the running App instance; under any other Application the command does
        // nothing.
        if (Application.Current is not App app)
        {
            return;
        }
        new SettingsDialog(app) { Owner = owner() }.ShowDialog();
        // This runs only after the modal settings dialog has closed, so a pending restart never
        // interrupts it.
        app.RestartIfPending();
    }
}
