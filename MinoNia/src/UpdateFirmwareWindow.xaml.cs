/*
 * Offers a firmware update for the device on a MainPage, showing the short change log and a hint
 * built from the device name and the two version strings. If the device's MainAppVersion, masked
 * with 0x5AFF_FFFF, is below the OldestOperableVersion of the updater for its model, the hint is
 * replaced by a too-old message and the postpone button is disabled. Accepting calls the page's
 * EnterFirmwareUpdate and closes this window. The full log opens in a separate window owned by the
 * main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace MinoNia
{
    /// <summary>
    /// UpdateFirmwareWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateFirmwareWindow : MetroWindow
    {
        MainPage mainPage;
        string fullLog;

        public UpdateFirmwareWindow(MainPage page, string deviceName, string newV, string oldV, string updatelog, string fullChangeLog)
        {
            InitializeComponent();
            UpdateLogTextBox.Text = updatelog;
            this.mainPage = page;
            // The format receives deviceName, oldV, newV in that order, whatever order they arrive
            // in the parameter list.
            UpdateHintTextBox.Text = String.Format(MinoNia.Resources.MainPageText.NewFirmwareUpdateHint_str, deviceName, oldV, newV);
            this.fullLog = fullChangeLog;

            if((page.deviceInfo.MainAppVersion & 0x5AFF_FFFF) < page.mainWindow.GetUpdater(page.deviceInfo.Model).OldestOperableVersion)
            {
                UpdateHintTextBox.Text = String.Format(MinoNia.Resources.MainPageText.FirmwareVersion_Furusugiru, oldV, deviceName);
                NextTimeButton.IsEnabled = false;
            }
        }

        private void NextTimeButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // EnterFirmwareUpdate runs before Close, while this window is still open.
            mainPage.EnterFirmwareUpdate();
            this.Close();
        }

        private void SeeFullRevisionLog_Click(object sender, RoutedEventArgs e)
        {
            UpdateFullChangeLogWindow w = new UpdateFullChangeLogWindow("Torvevan Firmware", fullLog);
            w.Owner = mainPage.mainWindow;
            // Centring on the owner needs the Owner set on the previous line.
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.Show();
        }
    }
}
