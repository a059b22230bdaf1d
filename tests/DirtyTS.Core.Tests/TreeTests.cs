/*
 * Each test gets a fresh connection tree: Root holds a Work folder (web01 and a Lab subfolder
 * holding lab-pc), an empty Home folder and a local Shell connection, all indexed by a TreeIndex.
 * The tests then drive moves, search, selection, colour lookup and duplication against that index.
 * Moves go through TreeMoves or the index and edit the folders' Children lists in place, so the
 * assertions check both those lists and the index's parent lookup. xUnit builds the class once per
 * test, so no test sees another's changes.
 */
using DirtyTS.Core.Model;
using DirtyTS.Core.Tree;

namespace DirtyTS.Core.Tests;

/// <summary>Moving nodes about the connection tree and quick search over it.</summary>
public sealed class TreeTests
{
    // Root
    // ├─ Work (#112233)
    // │  ├─ web01   ssh web01.example
    // │  └─ Lab
    // │     └─ lab-pc   rdp 10.0.0.5
    // ├─ Home
    // └─ Shell    local "pwsh.exe -NoLogo"
    private readonly Connection _web = new() { Name = "web01", Type = ConnectionType.Ssh, Host = "web01.example" };
    private readonly Connection _labPc = new() { Name = "lab-pc", Type = ConnectionType.Rdp, Host = "10.0.0.5" };
    private readonly Connection _shell = new() { Name = "Shell", Type = ConnectionType.Local, Local = new() { CommandLine = "pwsh.exe -NoLogo" } };
    /// <summary>
    /// _lab, _work and _root are set in the constructor because their Children refer to other
    /// instance fields, which a field initialiser cannot read.
    /// </summary>
    private readonly Folder _lab;
    private readonly Folder _work;
    private readonly Folder _home = new() { Name = "Home" };
    private readonly Folder _root;
    private readonly TreeIndex _index;

    public TreeTests()
    {
        _lab = new Folder { Name = "Lab", Children = [_labPc] };
        _work = new Folder { Name = "Work", Color = "#112233", Children = [_web, _lab] };
        _root = new Folder { Name = "Root", Children = [_work, _home, _shell] };
        // The index is built only once the whole tree exists, so it sees every node.
        _index = new TreeIndex(_root);
    }

    [Fact]
    public void A_selection_moves_into_a_folder_in_tree_order_and_search_then_finds_it_there()
    {
        // The folder and one of its own children are selected: the child travels with it.
        var moved = TreeMoves.MoveAll(_index, [_shell.Id, _labPc.Id, _lab.Id], _home);

        // MoveAll returns the top-level moved nodes in tree order, not selection order: Lab
        // (inside Work) comes before Shell (Root's third child), and lab-pc is left out because
        // its folder carries it.
        Assert.Equal(new TreeNode[] { _lab, _shell }, moved);
        Assert.Equal(new TreeNode[] { _lab, _shell }, _home.Children);
        Assert.Equal(new TreeNode[] { _web }, _work.Children);
        Assert.Same(_home, _index.ParentOf(_lab.Id));
        Assert.Same(_lab, _index.ParentOf(_labPc.Id));
        // The colour is inherited from the nearest coloured ancestor, so leaving Work (#112233)
        // leaves lab-pc with none.
        Assert.Null(_index.EffectiveColor(_labPc.Id));   // no longer under the coloured folder

        // The query is trimmed and matches lab-pc's host 10.0.0.5. The visible set also holds
        // every ancestor of the match, now Lab, Home and Root.
        var visible = TreeFilter.Visible(_index, " 10.0.0 ");

        // Order() on both sides makes this a set comparison, since the returned order is not under
        // test.
        Assert.Equal(new[] { _root.Id, _home.Id, _lab.Id, _labPc.Id }.Order(), visible!.Order());
    }

    [Fact]
    public void A_folder_cannot_move_into_itself_or_below_itself_and_nothing_moves()
    {
        // Work is selected, and the target Lab lies inside it, so the whole selection is refused
        // even though web01 alone could move.
        Assert.False(TreeMoves.CanMoveInto(_index, [_web.Id, _work.Id], _lab));
        Assert.Throws<InvalidOperationException>(() => TreeMoves.MoveAll(_index, [_web.Id, _work.Id], _lab));
        // Naming a node as its own parent is refused too.
        Assert.Throws<InvalidOperationException>(() => _index.MoveTo(_work.Id, _work.Id, 0));

        // The refused batch moved nothing at all, not even web01.
        Assert.Equal(new TreeNode[] { _web, _lab }, _work.Children);
        Assert.Same(_root, _index.ParentOf(_work.Id));
        // Selecting the root along with the rest never blocks a move.
        Assert.True(TreeMoves.CanMoveInto(_index, [_root.Id, _shell.Id], _home));
    }

    [Fact]
    public void A_drop_onto_the_folder_the_nodes_already_sit_in_has_no_work()
    {
        // web01 and Lab already sit directly in Work, so a drop there changes nothing.
        Assert.False(TreeMoves.HasWorkFor(_index, [_web.Id, _lab.Id], _work));
        Assert.True(TreeMoves.HasWorkFor(_index, [_labPc.Id], _work));   // deeper inside: moved up

        _index.Move(_web.Id, _work.Id);   // Move to the same parent keeps the place

        // web01 kept its first place rather than being appended after Lab.
        Assert.Equal(new TreeNode[] { _web, _lab }, _work.Children);
    }

    [Fact]
    public void MoveTo_within_one_folder_lands_at_the_position_shown_before_the_move()
    {
        // The index is read against the list as shown before the move. Work leaves slot 0 and
        // lands before Shell, giving [Home, Work, Shell].
        _index.MoveTo(_work.Id, _root.Id, 2);    // [Work, Home, Shell] -> before Shell
        // Shell to slot 0 gives [Shell, Home, Work].
        _index.MoveTo(_shell.Id, _root.Id, 0);
        _index.MoveTo(_home.Id, _root.Id, 99);   // clamped to the end

        // After Home is clamped to the end, the three moves give [Shell, Work, Home].
        Assert.Equal(new TreeNode[] { _shell, _work, _home }, _root.Children);
    }

    [Fact]
    public void Moves_of_the_root_an_unknown_node_or_onto_a_connection_are_refused()
    {
        // The root has no parent to leave, so any move of it is refused.
        Assert.Throws<InvalidOperationException>(() => _index.MoveTo(_root.Id, _home.Id, 0));
        // An id the index does not know is refused.
        Assert.Throws<InvalidOperationException>(() => _index.MoveTo(Guid.NewGuid(), _home.Id, 0));
        // Shell is a connection, and only folders take children.
        Assert.Throws<InvalidOperationException>(() => _index.Move(_web.Id, _shell.Id));

        // The refused moves left web01 in Work.
        Assert.Same(_work, _index.ParentOf(_web.Id));
    }

    [Fact]
    public void Search_shows_a_matching_folder_whole_and_finds_terminals_by_command_line()
    {
        var byFolder = TreeFilter.Visible(_index, "lab");   // the folder Lab and the connection lab-pc
        var byCommand = TreeFilter.Visible(_index, "PWSH");
        var none = TreeFilter.Visible(_index, "nothing");

        // Name matching ignores case: "lab" hits both Lab and lab-pc, and their ancestors Work and
        // Root are added.
        Assert.Equal(new[] { _root.Id, _work.Id, _lab.Id, _labPc.Id }.Order(), byFolder!.Order());
        // PWSH finds Shell only through its local command line, again ignoring case.
        Assert.Equal(new[] { _root.Id, _shell.Id }.Order(), byCommand!.Order());
        // A query with no match gives an empty set, while a blank query gives null, a result
        // distinct from matching nothing.
        Assert.Empty(none!);
        Assert.Null(TreeFilter.Visible(_index, "   "));
    }

    [Fact]
    public void Selection_top_level_drops_the_root_unknown_ids_and_nodes_inside_a_selected_folder()
    {
        // The input holds Shell twice, the root, an id in no tree, lab-pc and Work.
        var top = TreeSelection.TopLevel(_index, [_shell.Id, _root.Id, Guid.NewGuid(), _labPc.Id, _work.Id, _shell.Id]);

        // Root and the unknown id are dropped. lab-pc goes because Work, its grandparent, is
        // selected. Shell's repeat collapses to one, and the result follows tree order, Work
        // before Shell.
        Assert.Equal(new TreeNode[] { _work, _shell }, top);
    }

    [Fact]
    public void Effective_colour_is_the_nearest_set_on_the_node_or_its_folders()
    {
        // A colour on the node itself wins over Work's #112233.
        _labPc.Color = "#ABCDEF";

        Assert.Equal("#112233", _index.EffectiveColor(_web.Id));
        Assert.Equal("#ABCDEF", _index.EffectiveColor(_labPc.Id));
        // Shell sits directly under the uncoloured root.
        Assert.Null(_index.EffectiveColor(_shell.Id));
    }

    [Fact]
    public void Duplicate_copies_a_connection_with_its_settings_under_fresh_ids()
    {
        // Elevated is set first so the assertion shows the copy carries the local settings, not
        // just the name.
        _shell.Local.Elevated = true;

        var (copy, map) = TreeCopy.Duplicate(_shell);

        var local = Assert.IsType<Connection>(copy);
        Assert.Equal(("Shell-copy", "pwsh.exe -NoLogo", true), (local.Name, local.Local.CommandLine, local.Local.Elevated));
        // The map pairs each original id with its copy's id, so one connection gives one pair.
        Assert.Equal([(_shell.Id, copy.Id)], map);
        Assert.NotEqual(_shell.Id, copy.Id);
    }
}
