/// <summary>
/// A Windows Forms tree root node whose caption comes from a resource string and which uses image
/// index 3 in every image state. The second constructor also adds one child node for each Folder or
/// RemoteDesktop item in the given connections, in list order.
/// </summary>
public sealed class ConnectionsRootTreeNode : System.Windows.Forms.TreeNode
{
    public ConnectionsRootTreeNode()
    {
        Text = ResourceStrings.LoadString(2016609436);
        Expand();

        SelectedImageIndex = 3;
        StateImageIndex = 3;
        ImageIndex = 3;
    }


    public ConnectionsRootTreeNode(RDO.Data.Types.Connections connections)
    {
        Text = ResourceStrings.LoadString(2016609436);

        Expand();

        SelectedImageIndex = 3;
        StateImageIndex = 3;
        ImageIndex = 3;

        // A null or empty list leaves the root without children; a null connections argument
        // itself is not checked.
        if ((connections.Nodes != null) && (connections.Nodes.Count > 0))
        {
            for (int n = 0; n < connections.Nodes.Count; n++)
            {
                // GetType equality is an exact match, so subclasses and any other item types are
                // skipped without a node.
                if (connections.Nodes[n].GetType() == typeof(RDO.Data.Types.Folder))
                {
                    RDO.Data.TreeNodes.FolderTreeNode node =
                        new RDO.Data.TreeNodes.FolderTreeNode((RDO.Data.Types.Folder)connections.Nodes[n]);

                    this.Nodes.Add(node);
                }

                if (connections.Nodes[n].GetType() == typeof(RDO.Data.Types.RemoteDesktop))
                {
                    RDO.Data.TreeNodes.RemoteDesktopTreeNode node =
                        new RDO.Data.TreeNodes.RemoteDesktopTreeNode((RDO.Data.Types.RemoteDesktop)connections.Nodes[n]);
                    this.Nodes.Add(node);
                }
            }
        }
    }
}
