/*
 * Shows the document's saved credentials for editing, with each password read from the vault by
 * the credential's id. Selecting an entry fills the form; Save and Delete go through the view
 * model and then rebuild the list, reselecting the saved item or clearing the form. CredentialText
 * turns a folder's tree position and resolved credential into short display text.
 */
using System.Windows;
using System.Windows.Controls;
using DirtyTS.Core.Model;
using DirtyTS.Core.Secrets;
using DirtyTS.Core.Tree;
using DirtyTS.ViewModels;

namespace DirtyTS.Views;

public partial class CredentialsDialog : Window
{
    private readonly ConnectionTreeViewModel _vm;

    public CredentialsDialog(ConnectionTreeViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        Refresh(null);
    }

    private Credential? Current => List.SelectedItem as Credential;

    private void Refresh(Credential? select)
    {
        // ItemsSource is cleared first because assigning the same collection again counts as no
        // change, and the list would not re-read an edited or shortened collection.
        List.ItemsSource = null;
        List.ItemsSource = _vm.Document.Credentials;
        // Selecting raises SelectionChanged, which fills the form from the chosen item; with null
        // that handler stops early, so the form is cleared here instead.
        List.SelectedItem = select;
        if (select == null)
        {
            ClearForm();
        }
    }

    private void ClearForm()
    {
        ModeText.Text = "New credential";
        NameBox.Text = UserBox.Text = PasswordBox.Password = "";
        DeleteButton.IsEnabled = false;
        UsageText.Visibility = ErrorText.Visibility = Visibility.Collapsed;
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Current is not { } c)
        {
            return;
        }
        ModeText.Text = "Edit credential";
        NameBox.Text = c.Name;
        UserBox.Text = c.Username;
        // A credential with no vault entry shows an empty password box.
        PasswordBox.Password = _vm.Vault.Get(VaultKeys.Password(c.Id)) ?? "";
        DeleteButton.IsEnabled = true;
        UsageText.Text = TreeCounts.DescribeUsage(_vm.CountUsing(c));
        UsageText.Visibility = Visibility.Visible;
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        Refresh(null);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ErrorText.Text = "Name is required.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // A null Current makes this a new credential; a null result leaves the form as typed,
        // otherwise reselecting the saved item reloads the form from stored values.
        var saved = _vm.SaveCredential(Current, NameBox.Text.Trim(), UserBox.Text.Trim(), PasswordBox.Password);
        if (saved != null)
        {
            Refresh(saved);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not { } c)
        {
            return;
        }
        var usage = _vm.CountUsing(c);
        var effect = TreeCounts.DescribeUsage(usage);
        // Three users give "them", one folder gives "that folder", and one connection gives "that
        // connection".
        var hint = usage.Total > 1 ? "them" : usage.Folders == 1 ? "that folder" : "that connection";
        var message = usage.Total > 0
            ? $"The credential \"{c.Name}\" is {char.ToLowerInvariant(effect[0])}{effect[1..]}. Deleting it leaves {hint} without a credential.\n\nDelete anyway?"
            : $"Delete the credential \"{c.Name}\"?";
        var confirmed = MessageBox.Show(this, message, "Delete credential",
            MessageBoxButton.YesNo, usage.Total > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) == MessageBoxResult.Yes;
        if (!confirmed)
        {
            return;
        }
        if (_vm.DeleteCredential(c))
        {
            Refresh(null);
        }
    }
}

/// <summary>
/// Plain-English summaries of credential state.
/// </summary>
internal static class CredentialText
{
    /// <summary>The folder's path as a breadcrumb of its ancestor names.</summary>
    public static string FolderPath(ConnectionTreeViewModel vm, Folder f)
    {
        if (ReferenceEquals(f, vm.Document.Root))
        {
            return "(root)";
        }
        var parts = new List<string>();
        // Walks up to the root but leaves it out; inserting at the front puts outer names first,
        // so folder B inside A inside the root gives "A › B".
        for (Folder? cur = f; cur != null && !ReferenceEquals(cur, vm.Document.Root); cur = vm.Index.ParentOf(cur.Id))
        {
            parts.Insert(0, cur.Name);
        }
        return string.Join(" › ", parts);
    }

    /// <summary>
    /// Plain-English state: what the folder resolves to right now and which ancestor
    /// chooses it.
    /// </summary>
    public static string Currently(ConnectionTreeViewModel vm, Folder folder)
    {
        var cred = CredentialResolver.Describe(folder, vm.Index, vm.Document.Credentials);
        if (cred.Credential == null)
        {
            return "Currently: none";
        }
        // Shared credentials show their name and others their username; with no source folder the
        // folder itself is named.
        var detail = cred.IsShared ? cred.Credential.Name : cred.Credential.Username;
        return $"Currently: {detail} (from {FolderPath(vm, cred.FromFolder ?? folder)})";
    }
}
