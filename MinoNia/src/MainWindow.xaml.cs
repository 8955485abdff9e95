using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MahApps.Metro.Controls;
using NLog;
using TorvevanLib;
using MinoNia.Resources;

namespace MinoNia
{
    /// <summary>
    /// The program's window: the device list, a tab for each page opened from it or from a record
    /// file, and the menus for files, options, the layout and the version info.
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        Settings settings = new Settings();
        SoftwareUpdater softwareUpdater;
        /// <summary>
        /// One firmware updater per model, by its MODEL value.
        /// </summary>
        Dictionary<uint, FirmwareUpdater> firmwareUpdaters = new Dictionary<uint, FirmwareUpdater>();
        List<MainPage> pages = new List<MainPage>();
        bool pagesClosed;

        /// <summary>
        /// Set while the Options window is open, so only one opens; it clears this when it closes.
        /// </summary>
        public bool IsOptionsWindowOpen { get; set; }

        /// <summary>
        /// The language setting, e.g. "EN"; "Auto" takes the system's.
        /// </summary>
        public string CurrentLanguage
        {
            get
            {
                string language = settings.Language;
                return language == "Auto" ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName : language;
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            softwareUpdater = new SoftwareUpdater(this);
            // A device plugged in or out changes the list; the event comes on a timer thread.
            SerialPortService.PortsChanged += (sender, e) => Dispatcher.Invoke(RefreshDeviceList);
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshDeviceList();
            // Shown by now, so the update window it may open can take it as owner.
            GetDefaultUpdater().Run();
        }

        /// <summary>
        /// Lists the devices found, each under the name the settings give its serial number.
        /// </summary>
        private void RefreshDeviceList()
        {
            DeviceListBox.Items.Clear();
            try
            {
                foreach (var device in TorvevanDeviceScanHelper.GetAllValidDevices())
                {
                    DeviceListBox.Items.Add(new ListBoxItem { Content = settings.GetDeviceNamebyID(device.SerialNo), Tag = device });
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.ToString());
            }
        }

        /// <summary>
        /// Opens a page for the device; one in use by another program fails to open.
        /// </summary>
        private void DeviceListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = DeviceListBox.SelectedItem as ListBoxItem;
            if (item == null)
                return;
            try
            {
                AddPage(new MainPage(this, (TorvevanDeviceScanHelper.TorvevanDevice)item.Tag, (string)item.Content), (string)item.Content);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                MessageBox.Show(this, ex.Message, MainWindowText.OpenDeviceFailed_Text);
            }
        }

        private void AddPage(MainPage page, string header)
        {
            pages.Add(page);
            var tab = new TabItem { Header = header, Content = new Frame { Content = page }, Tag = page };
            PageTabControl.Items.Add(tab);
            PageTabControl.SelectedItem = tab;
        }

        /// <summary>
        /// Opens a record or PD listener file in a new page with no device.
        /// </summary>
        public void OpenFileMenuStrip_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Torvevan Record (*.TorvevanRec) |*.TorvevanRec";
            if (dlg.ShowDialog() == true)
            {
                var page = new MainPage(this);
                AddPage(page, Path.GetFileName(dlg.FileName));
                page.OpenRecordFile(dlg.FileName);
            }
        }

        private void OptionMenuStrip_Click(object sender, RoutedEventArgs e)
        {
            if (IsOptionsWindowOpen)
                return;
            IsOptionsWindowOpen = true;
            var optionsWindow = new OptionsWindow(this);
            optionsWindow.Owner = this;
            optionsWindow.Show();
        }

        private void VersionInfoMenuStrip_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow(this);
            aboutWindow.Owner = this;
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// The selected page takes the default layout that ships beside the program.
        /// </summary>
        private void ResetDeviceLayoutMenuStrip_Click(object sender, RoutedEventArgs e)
        {
            var tab = PageTabControl.SelectedItem as TabItem;
            if (tab == null)
                return;
            try
            {
                ((MainPage)tab.Tag).Reset_Layout();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.ToString());
                MessageBox.Show(this, ex.Message, MainWindowText.ResetDeviceLayoutMenuStrip_Text);
            }
        }

        /// <summary>
        /// The pages save their layouts and let their devices go before the window closes.
        /// </summary>
        private async void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            if (pagesClosed)
                return;
            e.Cancel = true;
            foreach (var page in pages)
            {
                await page.OnClosing();
            }
            pagesClosed = true;
            // The window cannot be closed again from inside its Closing handler, so it is queued.
            _ = Dispatcher.BeginInvoke(new Action(Close));
        }

        public bool ShowMessageBoxYesOrNo(string title, string message)
        {
            return MessageBox.Show(this, message, title, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The firmware updater of a model, made when first asked for.
        /// </summary>
        public FirmwareUpdater GetUpdater(uint model)
        {
            if (!firmwareUpdaters.ContainsKey(model))
                firmwareUpdaters[model] = new FirmwareUpdater(this, model);
            return firmwareUpdaters[model];
        }

        public SoftwareUpdater GetDefaultUpdater()
        {
            return softwareUpdater;
        }
    }
}
