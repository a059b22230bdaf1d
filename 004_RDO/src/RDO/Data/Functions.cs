/*
 * Persists the program's connection tree and settings through the Serialization class. Connections
 * move between a TreeView and a Root object stored in Connections.dat under the local application
 * data folder. Settings are copied field by field between a Settings object and the static
 * InternalSettings, at the file path InternalSettings.SettingsPathAndFile. Each load relies on
 * Deserialize returning a new instance when the file is missing or unreadable, so a first run
 * starts from defaults.
 */
using System;
using System.Windows.Forms;
using RDO.Data.Types;

namespace RDO.Data
{
    public class Functions
    {
        public static void LoadConnections(TreeView treeView)
        {
            string filePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\RDO\Connections.dat";
            // A missing or unreadable file gives an empty new Root here rather than an exception,
            // so the tree is still populated.
            Types.Root root = (Types.Root)Serialization.Deserialize(filePath, typeof(Types.Root));
            root.PopulateTree(treeView);
        }

        public static void SaveConnections(TreeView treeView)
        {
            string filePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\RDO\Connections.dat";
            Root root = new Root(treeView);

            Serialization.Serialize(filePath, typeof(Root), root);
        }

        public static void LoadSettings()
        {
            Types.Settings settings = new Types.Settings();

            // The instance created above is replaced, since Deserialize supplies its own fresh
            // Settings when no file can be read.
            settings = (Types.Settings) Serialization.Deserialize(InternalSettings.SettingsPathAndFile, typeof(Types.Settings));

            InternalSettings.AutoHide = settings.AutoHide;
            InternalSettings.CloseToTray = settings.CloseToTray;
            InternalSettings.EnableSysTray = settings.EnableSysTray;
            InternalSettings.MinimizeToTray = settings.MinimizeToTray;
            InternalSettings.ProxyPort = settings.ProxyPort;
            InternalSettings.ProxyServer = settings.ProxyServer;
            InternalSettings.ToolBoxWidth = settings.ToolBoxWidth;
            InternalSettings.UseProxy = settings.UseProxy;
            InternalSettings.WindowLocation = settings.WindowLocation;
            InternalSettings.WindowSize = settings.WindowSize;
            InternalSettings.WindowState = settings.WindowState;

            // A DisplayHeight of 0 is treated as "no stored connection", for example in a default
            // Settings, so a new RemoteDesktop is used in its place.
            if (settings.QuickConnection.DisplayHeight == 0)
                InternalSettings.QuickConnection = new RemoteDesktop();
            else
                InternalSettings.QuickConnection = settings.QuickConnection;

            if (settings.DefaultConnection.DisplayHeight == 0)
                InternalSettings.DefaultConnection = new RemoteDesktop();
            else
                InternalSettings.DefaultConnection = settings.DefaultConnection;


        }

        public static void SaveSettings()
        {
            Types.Settings settings = new Types.Settings();

            // These assignments mirror LoadSettings one for one; a setting added to only one of
            // the two methods is not kept between runs.
            settings.AutoHide = InternalSettings.AutoHide;
            settings.CloseToTray = InternalSettings.CloseToTray;
            settings.EnableSysTray = InternalSettings.EnableSysTray;
            settings.MinimizeToTray = InternalSettings.MinimizeToTray;
            settings.ProxyPort = InternalSettings.ProxyPort;
            settings.ProxyServer = InternalSettings.ProxyServer;
            settings.ToolBoxWidth = InternalSettings.ToolBoxWidth;
            settings.UseProxy = InternalSettings.UseProxy;
            settings.WindowLocation = InternalSettings.WindowLocation;
            settings.WindowSize = InternalSettings.WindowSize;
            settings.WindowState = InternalSettings.WindowState;
            settings.QuickConnection = InternalSettings.QuickConnection;
            settings.DefaultConnection = InternalSettings.DefaultConnection;

            Serialization.Serialize(InternalSettings.SettingsPathAndFile, typeof(Types.Settings), settings);
        }

    }
}
