/*
 * Hosts a debug pane and a code pane inside a docking manager and stores their arrangement per
 * device. The constructor builds both panes, loads any saved layout, then re-binds the pane fields
 * to the objects the layout now holds. Closing writes the layout back. A reset loads a shared
 * default file. Load and save failures are caught and logged, and the current layout stays in
 * place.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Layout;
using Xceed.Wpf.AvalonDock.Layout.Serialization;

namespace MinoNia
{
    /// <summary>
    /// LuaIDEPage.xaml 的交互逻辑
    /// </summary>
    public partial class LuaIDEPage : Page

    {
        LayoutAnchorable luaIDEDebug_layOutAnc;
        public LuaIDEDebugPage luaIDEDebugPage;
        public LayoutAnchorable luaIDECode_layOutAnc;
        public LuaIDECodePage luaIDECodePage;

        public MainPage mainPage;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 保存布局
        /// </summary>
        private void Save_LayoutInfo()
        {
            try
            {
                Logger.Warn("Layout saving.");
                string cfgDir = SemiConstants.LayoutDirectory;

                // The folder is created first so the writer does not fail when it is missing. The
                // file name is the type name, a dash and the device name, e.g. device "A1" gives
                // LuaIDEPage-A1.
                System.IO.Directory.CreateDirectory(cfgDir);
                var serializer = new XmlLayoutSerializer(dockingManager);
                using (var stream = new StreamWriter((cfgDir + @"\" + this.GetType().Name + "-" + mainPage.deviceName)))
                    serializer.Serialize(stream);
                Logger.Warn("Layout saved.");
            }
            catch (Exception e)
            {
                Logger.Warn(e.ToString);
            }
        }

        /// <summary>
        /// 读取布局
        /// </summary>
        private void Retrieve_LayoutInfo()
        {
            try
            {
                Logger.Warn("Layout retrieving.");
                string cfgDir = SemiConstants.LayoutDirectory;

                var serializer = new XmlLayoutSerializer(dockingManager);
                // Reads the same per-device file that saving writes. A missing file or bad XML
                // throws and is logged, and the panes built by the constructor stay as they are.
                using (var stream = new StreamReader((cfgDir + @"\" + this.GetType().Name + "-" + mainPage.deviceName)))
                    serializer.Deserialize(stream);
                Logger.Warn("Layout retrieved.");

            }
            catch (Exception e)
            {
                Logger.Warn(e.ToString);
            }
        }
        public LuaIDEPage(MainPage main)
        {
            mainPage = main;
            // This must run first because dockingManager and ContentPane come from the XAML.
            InitializeComponent();

            // Each page sits in a Frame inside an anchorable that cannot be hidden or closed. Its
            // ContentId is the key the layout file uses to find it again.
            luaIDEDebug_layOutAnc = new LayoutAnchorable();
            Frame luaIDEDebugPageFormatter = new Frame();
            LuaIDEDebugPage luaIDEDebugPage = new LuaIDEDebugPage(this);
            this.luaIDEDebugPage = luaIDEDebugPage;
            luaIDEDebugPageFormatter.Content = luaIDEDebugPage;
            luaIDEDebug_layOutAnc.Content = luaIDEDebugPageFormatter;
            luaIDEDebug_layOutAnc.CanHide = false;
            luaIDEDebug_layOutAnc.Title = MinoNia.Resources.MainPageText.TerminalPageTitle;
            luaIDEDebug_layOutAnc.CanClose = false;
            luaIDEDebug_layOutAnc.ContentId = "_DebugPage";
            ContentPane.Children.Add(luaIDEDebug_layOutAnc);


            luaIDECode_layOutAnc = new LayoutAnchorable();
            Frame luaIDECodePageFormatter = new Frame();
            LuaIDECodePage luaIDECodePage = new LuaIDECodePage(this);
            this.luaIDECodePage = luaIDECodePage;
            luaIDECodePageFormatter.Content = luaIDECodePage;
            luaIDECode_layOutAnc.Content = luaIDECodePageFormatter;
            luaIDECode_layOutAnc.CanHide = false;
            luaIDECode_layOutAnc.CanClose = false;
            luaIDECode_layOutAnc.Title = MinoNia.Resources.MainPageText.CodePage_Title;
            luaIDECode_layOutAnc.ContentId = "_CodePage";
            ContentPane.Children.Add(luaIDECode_layOutAnc);

            // Both panes are added before loading so the saved layout can match them by ContentId.
            Retrieve_LayoutInfo();
            FixLayoutAncReference();
          

        }

        void FixLayoutAncReference()
        {
            // A loaded layout can hold other anchorable objects than the ones the constructor
            // made, so the fields are found again by ContentId. An id with no match keeps the old
            // reference.
            foreach (var content in dockingManager.Layout.Descendents().OfType<LayoutContent>())
            {
                if (content.ContentId.Equals("_DebugPage"))
                {
                    luaIDEDebug_layOutAnc = (LayoutAnchorable)content;
                }
                else if (content.ContentId.Equals("_CodePage"))
                {
                    luaIDECode_layOutAnc = (LayoutAnchorable)content;

                }
            }

            // Resource text replaces any title stored with the layout.
            luaIDEDebug_layOutAnc.Title = MinoNia.Resources.MainPageText.TerminalPageTitle;
            luaIDECode_layOutAnc.Title = MinoNia.Resources.MainPageText.CodePage_Title;

        }


        public void Reset_Layout()
        {
            try
            {
                string cfgDir = SemiConstants.DefaultLayoutDirectory;

                var serializer = new XmlLayoutSerializer(dockingManager);
                // The default file is named from the type name plus "-Default" and does not depend
                // on the device.
                using (var stream = new StreamReader((cfgDir + @"\" + this.GetType().Name + "-" + "Default")))
                    serializer.Deserialize(stream);
                FixLayoutAncReference();
                Logger.Warn("Layout reset.");

            }
            catch (Exception e)
            {
                Logger.Warn("Reset layout: " + e.ToString());
            }
        }

        public void OnClosing()
        {
            Logger.Debug("On closing.");
            // The next construction for the same device name restores this arrangement.
            Save_LayoutInfo();
            Logger.Debug("Closed.");
        }

    }
}
