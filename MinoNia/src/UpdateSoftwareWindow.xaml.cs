/*
 * Shows the program update offer that SoftwareUpdater.Run builds, with the latest change log and a
 * hint showing the old and new version strings. When the running version is below the updater's
 * oldest operable version, the hint becomes a too-old message and the postpone button is disabled.
 * Accepting opens the package URL through the shell, and the full log opens in a window owned by
 * the main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace MinoNia
{
    /// <summary>
    /// UpdateSoftwareWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateSoftwareWindow : MetroWindow
    {
        SoftwareUpdater updater;
        string fullLog;

        public UpdateSoftwareWindow(SoftwareUpdater u, string oldV, string newV, string updatelog, string fullChangeLog)
        {
            InitializeComponent();
            UpdateLogTextBox.Text = updatelog;
            UpdateHintTextBox.Text = String.Format(MinoNia.Resources.MainWindowText.NewSoftwareUpdateHint_str, oldV, newV);
            updater = u;
            fullLog = fullChangeLog;

            // This compares raw numbers, without the constant that Run ORs in for display.
            if(SemiConstants.SoftwareVersion < u.SoftwareOldestOperableVersion)
            {
                UpdateHintTextBox.Text = MinoNia.Resources.MainWindowText.SoftwareVersion_Furusugiru;
                NextTimeButton.IsEnabled = false;
            }
        }

        private void NextTimeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The URL is RemoteUpdateRoot + SoftwareRootRelativePath + "/" + the newest version in
            // decimal + ".zip". For example, version 16909060 gives ".../16909060.zip".
            // Process.Start hands it to the shell, and this line has no catch.
            System.Diagnostics.Process.Start(MinoNia.Resources.CustomText.RemoteUpdateRoot + updater.SoftwareRootRelativePath + "/" + updater.SoftwareNewestVersion.ToString() + ".zip");
            this.Close();
        }

        private void SeeFullRevisionLog_Click(object sender, RoutedEventArgs e)
        {
            UpdateFullChangeLogWindow w = new UpdateFullChangeLogWindow("Torvevan PC Software", fullLog);
            // The owner is the main window held by the updater, not this window, so closing this
            // window leaves the log window open.
            w.Owner = updater.mainwindow;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.Show();
        }
    }
}
