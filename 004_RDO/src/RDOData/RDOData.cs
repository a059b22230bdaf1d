/*
 * Converts the navigator tree of connection and identification nodes into plain serializable
 * objects and back, so the tree can be saved and restored. Root walks the tree view's top-level
 * nodes and wraps each root node in ConnectionsRoot or IdentificationsRoot. Those wrap their
 * children as ConnectionsRDP, ConnectionsFolder or IdentificationsID snapshots. On load,
 * PopulateTree runs the same path in reverse, rebuilding fresh tree nodes through the To...Node
 * methods. VersionBinder rewrites stored type names during deserialization, and Enums holds the
 * described option values used for connection settings.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using ComponentFactory.Krypton.Navigator;
using System.Collections;

namespace RDOData
{
    #region Connections Data

    /// <summary>
    /// Holds every setting of one RDP connection node as plain data, so the node itself never has
    /// to be serialized.
    /// </summary>
    [Serializable]
    public class ConnectionsRDP
    {
        public ConnectionsRDP(RDO.ConnectionsRDPNode node)
        {
            Text = node.Text;
            IsPrivate = node.IsPrivate;
            UseIdCard = node.UseIdCard;
            IdCardGuid = node.IdCardGuid;
            Description = node.Description;
            Host = node.Host;
            Domain = node.Domain;
            User = node.User;
            Password = node.Password;
            ConnectToConsole = node.ConnectToConsole;
            Port = node.Port;
            AllowWallpaper = node.AllowWallpaper;
            AllowThemes = node.AllowThemes;
            AllowAnimation = node.AllowAnimation;
            AllowContents = node.AllowContents;
            ColorDepth = node.ColorDepth;
            DeskSize = node.DeskSize;
            // The snapshot names these DisplayWidth and DisplayHeight, while the node names them
            // DesktopWidth and DesktopHeight, so keep both mappings in step when editing either
            // side.
            DisplayWidth = node.DesktopWidth;
            DisplayHeight = node.DesktopHeight;
            AutoExpand = node.AutoExpand;
            SmartSize = node.SmartSize;
            BitmapCaching = node.BitmapCaching;
            RedirectDisks = node.RedirectDisks;
            RedirectPrinters = node.RedirectPrinters;
            RedirectPorts = node.RedirectPorts;
            RedirectSmartCard = node.RedirectSmartCard;
            AudioSetting = node.AudioSetting;
            KeyboardSetting = node.KeyboardSetting;
        }

        public bool UseIdCard { get; set; }
        public Guid IdCardGuid { get; set; }
        /// <summary>
        /// Serialization stores these fields by name, so renaming one means data saved under the
        /// old name no longer fills it on load.
        /// </summary>
        public string Text, Description, Host, Domain, User, Password;
        public bool IsPrivate, ConnectToConsole, AutoExpand, SmartSize, BitmapCaching, RedirectDisks, RedirectPrinters,
            RedirectPorts, RedirectSmartCard, AllowWallpaper, AllowContents, AllowAnimation, AllowThemes;
        public int ColorDepth, AudioSetting, KeyboardSetting;
        public int Port, DeskSize, DisplayWidth, DisplayHeight;

        /// <summary>
        /// Builds a new node rather than reusing one; Text and Description go through the node
        /// constructor and every other setting through the initializer.
        /// </summary>
        public RDO.ConnectionsRDPNode ToConnectionsRDPNode()
        {
            var node = new RDO.ConnectionsRDPNode(Text, Description)
            {
                Host = Host,
                IsPrivate = IsPrivate,
                UseIdCard = UseIdCard,
                IdCardGuid = IdCardGuid,
                Domain = Domain,
                User = User,
                Password = Password,
                ConnectToConsole = ConnectToConsole,
                Port = Port,
                AllowWallpaper = AllowWallpaper,
                AllowThemes = AllowThemes,
                AllowAnimation = AllowAnimation,
                AllowContents = AllowContents,
                ColorDepth = ColorDepth,
                DeskSize = DeskSize,
                DesktopWidth = DisplayWidth,
                DesktopHeight = DisplayHeight,
                AutoExpand = AutoExpand,
                SmartSize = SmartSize,
                BitmapCaching = BitmapCaching,
                RedirectDisks = RedirectDisks,
                RedirectPrinters = RedirectPrinters,
                RedirectPorts = RedirectPorts,
                RedirectSmartCard = RedirectSmartCard,
                AudioSetting = AudioSetting,
                KeyboardSetting = KeyboardSetting
            };

            // A private connection gets the same index on all three image properties, so its icon
            // does not change when the node is selected; other nodes keep whatever images the node
            // constructor gives them.
            if (IsPrivate)
            {
                node.SelectedImageIndex = 6;
                node.StateImageIndex = 6;
                node.ImageIndex = 6;
            }
            return node;
        }
    }

    /// <summary>
    /// Snapshot of the connections root, holding its folder and RDP children in tree order.
    /// </summary>
    [Serializable]
    public class ConnectionsRoot
    {
        public ConnectionsRoot(RDO.ConnectionsRootNode node)
        {
            // Nodes is created before the empty check, so after construction it is an empty list,
            // not null, for a root without children.
            Nodes = new ArrayList(node.Nodes.Count);
            if (node.Nodes.Count == 0)
                return;

            for (var i = 0; i < node.Nodes.Count; i++)
            {
                // Types are compared exactly, so a subclass of either node type is not matched by
                // these checks.
                if (node.Nodes[i].GetType() == typeof(RDO.ConnectionsFolderNode))
                    Nodes.Insert(i, new ConnectionsFolder((RDO.ConnectionsFolderNode)node.Nodes[i]));
                else if (node.Nodes[i].GetType() == typeof(RDO.ConnectionsRDPNode))
                    Nodes.Insert(i, new ConnectionsRDP((RDO.ConnectionsRDPNode)node.Nodes[i]));
            }
        }

        public ArrayList Nodes;

        public RDO.ConnectionsRootNode ToConnectionsRootNode()
        {
            var treenode = new RDO.ConnectionsRootNode();
            // A null or empty list yields a bare root node, so a saved root with no children still
            // restores as a root.
            if (Nodes == null || Nodes.Count == 0) return treenode;

            for (var i = 0; i < Nodes.Count; i++)
            {
                // Entries of any type other than ConnectionsFolder or ConnectionsRDP are skipped
                // without error.
                if (Nodes[i].GetType() == typeof(ConnectionsFolder))
                    treenode.Nodes.Add(((ConnectionsFolder)Nodes[i]).ToConnectionsFolderNode());
                if (Nodes[i].GetType() == typeof(ConnectionsRDP))
                    treenode.Nodes.Add(((ConnectionsRDP)Nodes[i]).ToConnectionsRDPNode());
            }

            return treenode;
        }
    }

    #endregion

    #region Identifications

    /// <summary>
    /// Snapshot of one identification node; apart from Text, the node's data is read and written
    /// through its Get/Set methods, not properties.
    /// </summary>
    [Serializable]
    public sealed class IdentificationsID
    {
        public IdentificationsID(RDO.IdentificationsIDNode node)
        {
            ID = node.GetGuid();
            IsPrivate = node.GetPrivate();
            Text = node.Text;
            Description = node.GetDescription();
            User = node.GetUser();
            Password = node.GetPassword();
        }

        public Guid ID;
        public bool IsPrivate;
        public string Text, Description, User, Password;

        /// <summary>
        /// Creates a new node and restores the Guid first, so the rebuilt node keeps the identity
        /// recorded in ID.
        /// </summary>
        public RDO.IdentificationsIDNode ToIdentificationsIDNode()
        {
            var tn = new RDO.IdentificationsIDNode();

            tn.SetGuid(ID);
            tn.SetPrivate(IsPrivate);
            tn.Text = Text;
            tn.SetDescription(Description);
            tn.SetUser(User);
            tn.SetPassword(Password);

            return tn;
        }
    }

    /// <summary>
    /// Snapshot of the identifications root; only IdentificationsIDNode children are kept.
    /// </summary>
    [Serializable]
    public class IdentificationsRoot
    {
        public ArrayList Nodes;
        public IdentificationsRoot(RDO.IdentificationsRootNode node)
        {
            Nodes = new ArrayList(node.Nodes.Count);
            if (node.Nodes.Count == 0)
                return;

            for (var i = 0; i < node.Nodes.Count; i++)
            {
                // Only exact IdentificationsIDNode children are wrapped; any other child type is
                // not carried into the snapshot.
                if (node.Nodes[i].GetType() == typeof(RDO.IdentificationsIDNode))
                    Nodes.Insert(i, new IdentificationsID((RDO.IdentificationsIDNode)node.Nodes[i]));
            }
        }

        public RDO.IdentificationsRootNode ToIdentificationsRootNode()
        {
            var treenode = new RDO.IdentificationsRootNode();
            // A null or empty list gives an empty identifications root.
            if (Nodes == null || Nodes.Count == 0) return treenode;

            for (var i = 0; i < Nodes.Count; i++)
            {
                if (Nodes[i].GetType() == typeof(IdentificationsID))
                    treenode.Nodes.Add(((IdentificationsID)Nodes[i]).ToIdentificationsIDNode());
            }

            return treenode;
        }
    }

    #endregion
    #region Main Root

    /// <summary>
    /// Top-level snapshot of the whole tree view; each entry is an IdentificationsRoot or a
    /// ConnectionsRoot, kept in the view's order.
    /// </summary>
    [Serializable]
    public class Root
    {
        public ArrayList Nodes;
        public Root(TreeView treeview)
        {
            Nodes = new ArrayList(treeview.Nodes.Count);
            if (treeview.Nodes.Count == 0)
                return;

            // Each node can match at most one of the two checks; top-level nodes of any other type
            // are left out of the snapshot.
            for (var i = 0; i <= treeview.Nodes.Count - 1; i++)
            {
                if (treeview.Nodes[i].GetType() == typeof(RDO.IdentificationsRootNode))
                    Nodes.Insert(i, new IdentificationsRoot((RDO.IdentificationsRootNode)treeview.Nodes[i]));
                if (treeview.Nodes[i].GetType() == typeof(RDO.ConnectionsRootNode))
                    Nodes.Insert(i, new ConnectionsRoot((RDO.ConnectionsRootNode)treeview.Nodes[i]));
            }
        }

        /// <summary>
        /// Appends the rebuilt roots to the tree view without clearing it, so nodes already in the
        /// view stay and are not replaced.
        /// </summary>
        public void PopulateTree(TreeView treeview)
        {
            if (Nodes == null || Nodes.Count == 0)
                return;

            // BeginUpdate holds off repainting while many nodes are added; EndUpdate below lets
            // the view redraw once.
            treeview.BeginUpdate();

            for (var i = 0; i <= Nodes.Count - 1; i++)
            {
                // Entries are added in list order, so the restored view keeps the saved order of
                // its roots.
                if (Nodes[i].GetType() == typeof(IdentificationsRoot))
                {
                    var node = ((IdentificationsRoot)Nodes[i]).ToIdentificationsRootNode();
                    treeview.Nodes.Add(node);
                }
                if (Nodes[i].GetType() == typeof(ConnectionsRoot))
                {
                    var node = ((ConnectionsRoot)Nodes[i]).ToConnectionsRootNode();
                    treeview.Nodes.Add(node);
                }
                // A ConnectionsFolder at the top level becomes two roots: an empty identifications
                // root, then a new connections root that receives the folder's child nodes.
                if (Nodes[i].GetType() == typeof(ConnectionsFolder))
                {
                    var iroot = new RDO.IdentificationsRootNode();
                    treeview.Nodes.Add(iroot);
                    var node = ((ConnectionsFolder)Nodes[i]).ToConnectionsFolderNode();

                    var croot = new RDO.ConnectionsRootNode();
                    foreach (TreeNode cons in node.Nodes)
                        croot.Nodes.Add(cons);

                    treeview.Nodes.Add(croot);
                }
            }
            treeview.EndUpdate();
        }
    }
    #endregion

    #region Custom Binder

    /// <summary>
    /// Consulted during deserialization to map each stored type name to the type to create.
    /// </summary>
    public class VersionBinder : System.Runtime.Serialization.SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Seven substring replacements run in order, and each one works on the result of the
            // one before. A later pair can therefore match text produced by an earlier
            // replacement.
            if (typeName.Contains(StringResources.Get(-1711516897)))
                typeName = typeName.Replace(StringResources.Get(-1711516897), StringResources.Get(-1711516868));
            if (typeName.Contains(StringResources.Get(-1711516895)))
                typeName = typeName.Replace(StringResources.Get(-1711516895), StringResources.Get(-1711516863));
            if (typeName.Contains(StringResources.Get(-1711516820)))
                typeName = typeName.Replace(StringResources.Get(-1711516820), StringResources.Get(-1711516790));
            if (typeName.Contains(StringResources.Get(-1711516758)))
                typeName = typeName.Replace(StringResources.Get(-1711516758), StringResources.Get(-1711516728));
            if (typeName.Contains(StringResources.Get(-1711516695)))
                typeName = typeName.Replace(StringResources.Get(-1711516695), StringResources.Get(-1711517174));
            if (typeName.Contains(StringResources.Get(-1711517142)))
                typeName = typeName.Replace(StringResources.Get(-1711517142), StringResources.Get(-1711517106));
            if (typeName.Contains(StringResources.Get(-1711517087)))
                typeName = typeName.Replace(StringResources.Get(-1711517087), StringResources.Get(-1711516998));

            // The rewritten type name and the stored assembly name are combined through a format
            // string and resolved with Type.GetType, which returns null when no such type can be
            // found.
            return Type.GetType(string.Format(StringResources.Get(-1711516974), typeName, assemblyName));
        }
    }

    #endregion
    /// <summary>
    /// Groups the option enums; each Description attribute holds the text shown for its value.
    /// </summary>
    public class Enums
    {
        #region Enums

        /// <summary>
        /// Each value equals its bit count, so Depth16Bit is 16 and a stored depth of 24
        /// corresponds to Depth24Bit.
        /// </summary>
        public enum ColorDepth
        {
            [Description("256 Colors")] Depth8Bit = 8,
            [Description("High Color (15 bit)")] Depth15Bit = 15,
            [Description("High Color (16 bit)")] Depth16Bit = 16,
            [Description("True Color (24 bit)")] Depth24Bit = 24,
            [Description("Highest Quality (32 bit)")] Depth32Bit = 32
        }

        /// <summary>
        /// Values run from 0 to 4, and DSK_CUSTOM (4) is the only entry without a fixed resolution
        /// in its description.
        /// </summary>
        public enum DesktopSize
        {
            [Description("640 x 480")] DSK_640X480 = 0,
            [Description("800 x 600")] DSK_800X600 = 1,
            [Description("1024 x 768")] DSK_1024X768 = 2,
            [Description("1280 x 1024")] DSK_1280X1024 = 3,
            [Description("Custom Size")] DSK_CUSTOM = 4
        }

        /// <summary>
        /// PlayOnClient is 0, PlayOnRemote is 1 and PlayNoSound is 2.
        /// </summary>
        public enum AudioRedirection
        {
            [Description("Play on this computer")] PlayOnClient = 0,
            [Description("Play on remote computer")] PlayOnRemote = 1,
            [Description("Do not play")] PlayNoSound = 2
        }

        /// <summary>
        /// OnLocal is 0, OnRemote is 1 and FullscreenOnly is 2, matching each description's
        /// position in the list.
        /// </summary>
        public enum KeyboardRedirection
        {
            [Description("On the local computer")] OnLocal = 0,
            [Description("On the remote computer")] OnRemote = 1,
            [Description("In full screen mode only")] FullscreenOnly = 2
        }
        #endregion

    }
}
