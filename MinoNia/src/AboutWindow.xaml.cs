/*
 * Fills an About dialog's labels from custom text resources, from the local software version, and
 * from the state and newest software version held by the main window's default updater.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace MinoNia
{
    /// <summary>
    /// AboutWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AboutWindow : MetroWindow
    {
        MainWindow mainWindow;

        public AboutWindow(MainWindow main)
        {
            InitializeComponent();
            mainWindow = main;
            SoftwareNameLabel.Content = MinoNia.Resources.CustomText.CustomTitle;
            // The local version and the remote version both go through the same OR with a fixed
            // constant before formatting, so the two labels are built alike.
            SoftwareVersionLabel.Content = SemiConstants.VersionToString(SemiConstants.SoftwareVersion | 0xA5000000u);
            // The status and the remote version are read once, when the window is built, so the
            // dialog does not change if the updater finishes later.
            RemoteStatusLabel.Content = main.GetDefaultUpdater().UpdaterStat.ToString();
            RemoteLatestSoftwareLabel.Content = SemiConstants.VersionToString(main.GetDefaultUpdater().SoftwareNewestVersion | 0xA5000000u);
            CustomIDLabel.Content = MinoNia.Resources.CustomText.CustomID;
        }



    }
}
