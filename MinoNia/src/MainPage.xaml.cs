/*
 * Implements part of the main page: a firmware update routine, the wiring of docked panels, and
 * the fast-charge trigger controls. The update handler refuses to start while any other device
 * activity is active, switches the device into bootloader mode, erases, writes and verifies flash
 * partitions chosen by model name, then returns to application mode and sets services up again.
 * The Create_* methods build docked tabs with fixed ContentId strings, and FixLayoutAncReference
 * later finds anchorables by those same strings to rebind fields and hook selection handlers. The
 * fast-charge start and stop handlers move FastChargeTriggerStatus.PrimeStatus between states, and
 * a timer-driven refresher sends new voltage and current values only while that status is Running.
 */
namespace MinoNia
{
    using NLog;
    using OxyPlot;
    using OxyPlot.Series;
    using TorvevanLib;
    using static TorvevanLib.TorvevanProtocol;
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.IO.Ports;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Resources;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Threading;
    using MahApps.Metro.Controls;
    using MahApps.Metro.IconPacks;
    using ControlzEx.Theming;
    using Xceed.Wpf.AvalonDock.Layout;
    using Xceed.Wpf.Toolkit;
    using System.Windows.Automation;
    using YamlDotNet.Serialization;
    using YamlDotNet.Serialization.NamingConventions;
    using System.Drawing;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using Xceed.Wpf.AvalonDock;
    using LibUsbDotNet;
    using LibUsbDotNet.Main;
    using System.Configuration;

    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page
    {
        /// <summary>
        /// Runs the whole firmware update for the connected device. Guard checks run first and each
        /// returns before anything is changed, so a refused update leaves the button and the device
        /// untouched.
        /// </summary>
        private async Task MasterUpdateButtonClick_Task(Object sender, RoutedEventArgs e)
        {
            // The device's main app version, masked with 0x5AFFFFFFu, is compared with the version
            // of the local firmware package. When they match, the user is asked whether to flash
            // anyway, and answering no ends the handler.
            if ((this.deviceInfo.MainAppVersion & 0x5AFFFFFFu) == this.updater.LocalFirmwareVersion)
            {
                if (!mainWindow.ShowMessageBoxYesOrNo(MinoNia.Resources.MainPageText.Hint_Title_Text, String.Format(MinoNia.Resources.MainPageText.MouSaishin_Str, VersionToString(this.deviceInfo.MainAppVersion))))
                    return;
            }

            // Flashing is refused unless online recording is either not running or stopped; any
            // other recording state counts as busy.
            if ((OnlineRecordStatus.OnlineRecordPrimeStatus != OnlineRecordPrimeStatus_t.NOT_RUNNING)
                && (OnlineRecordStatus.OnlineRecordPrimeStatus != OnlineRecordPrimeStatus_t.STOPPED))
            {
                ShowMessageBox(
                    MinoNia.Resources.MainPageText.Hint_Title_Text,
                    MinoNia.Resources.MainPageText.OnlineRecordRunning_FWUpgradeDekinai);
                return;
            }

            // Each of the following checks refuses the update while another feature is using the
            // device: VBUS ripple sampling, a Lua script (the start button is disabled while one
            // runs), the fast-charge trigger in any state other than Not_Running, including
            // Entering, Exiting and ValueUpdating, and an active load mode.
            if (VBUSRipple_Sample_Enable == true)
            {
                ShowMessageBox(
                    MinoNia.Resources.MainPageText.Hint_Title_Text,
                    MinoNia.Resources.MainPageText.VBUSRippleRunning_FWUpgradeDekinai);
                return;
            }
            if (Lua_Start_Button.IsEnabled == false)
            {
                ShowMessageBox(
                    MinoNia.Resources.MainPageText.Hint_Title_Text,
                    MinoNia.Resources.MainPageText.LuaRunning_FWUpgradeDekinai);
                return;
            }
            if (FastChargeTriggerStatus.PrimeStatus != FastChargePrimeStatus.Not_Running)
            {
                ShowMessageBox(
                    MinoNia.Resources.MainPageText.Hint_Title_Text,
                    MinoNia.Resources.MainPageText.FastChargeRunning_FWUpgradeDekinai);
                return;
            }
            if (LoadCon_ModeNow != TorvevanProtocolLoadCon.LoadMode.None)
            {
                ShowMessageBox(
                    MinoNia.Resources.MainPageText.Hint_Title_Text,
                    MinoNia.Resources.MainPageText.LoadConRunning_FWUpgradeDekinai);
                return;
            }

            // The button is disabled before the first await so a second click cannot start an
            // overlapping update; the line after the try/catch enables it again on both success
            // and failure.
            Master_Update.IsEnabled = false;

            try
            {
                // InUpdate is set before any device traffic. On success it is cleared only after
                // the one-second pause at the end.
                InUpdate = true;
                // The elapsed time logged at the end covers everything from here: the bootloader
                // switch, all partitions, the return to application mode and service setup.
                Stopwatch stopWatch = Stopwatch.StartNew();
                UpdateIcon.Kind = PackIconFontAwesomeKind.SyncSolid;
                UpdateIcon.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 255));
                UpdateIcon.Spin = true;
                updateLog.Write("Updater", "Update started.", PageLog.LogType.Information);

                // Erasing and writing below happen only after the device is in bootloader mode,
                // and RefreshDeviceInfoLabels then shows the device info for that mode.
                await Guarantee_Mode(RunningMode.Bootloader);

                RefreshDeviceInfoLabels();

                // A single memory helper handles erase and verify for every partition in this
                // update, while each write uses a new stream writer.
                TorvevanProtocolMemory mem = new TorvevanProtocolMemory(this.protocolStack);
                // The partition layout depends on the model name. A model that matches neither
                // case gets no partition written but still goes through the bootloader switch and
                // back to application mode below.
                switch (Device.Property.ModelName)
                {
                    // Three partitions are flashed in order: font and string table on external SPI
                    // flash, then the main firmware on on-chip flash. Each one is erased, written
                    // and verified, and a failed verify throws, which skips every later step,
                    // including the return to application mode.
                    case "Torvevan":
                        updateLog.Write("Updater", "Downloading font...", PageLog.LogType.Information);

                        UpdateProgress.Value = 5;

                        updateLog.Write("Updater", "font: Erase begin.", PageLog.LogType.Information);

                        // Blocks 0 to 31 are erased, which is 32 blocks. The font buffer below is
                        // 2097152 bytes, so each block covers 2097152 / 32 = 65536 bytes.
                        await mem.Erase(0, 31, TorvevanProtocolMemory.MemoriTarget.SPI_FLASH_1);

                        updateLog.Write("Updater", "font: Erase done.", PageLog.LogType.Information);

                        TorvevanProtocolStreamWrite spsw;

                        UpdateProgress.Value = 40;

                        spsw = new TorvevanProtocolStreamWrite(this, this.protocolStack);
                        // The buffer has a fixed size of 2097152 bytes (2 MiB), so the full erased
                        // range is always written. If FONT.bin is shorter, the bytes that are not
                        // read stay zero.
                        Byte[] fontBuffer = new byte[2097152];
                        FileStream fs = new FileStream(System.IO.Path.Combine(this.updater.Local_ExtractPath, "FONT.bin"), FileMode.Open);
                        BinaryReader br = new BinaryReader(fs);
                        br.Read(fontBuffer, 0, 2097152);
                        br.Close();
                        fs.Close();

                        updateLog.Write("Updater", "font: Write begin.", PageLog.LogType.Information);

                        // Writes the buffer across the same block range 0 to 31 that was just
                        // erased. UpdateDisplayAddress is passed along to every write in this
                        // method.
                        await spsw.WriteSPI_Flash(0, 31, fontBuffer, TorvevanProtocolStreamWrite.EncryptType.Conventional, UpdateDisplayAddress);

                        updateLog.Write("Updater", "font: Write done.", PageLog.LogType.Information);


                        updateLog.Write("Updater", "font: Verify begin.", PageLog.LogType.Information);

                        // Verifies the byte range 0 to 2097152, which matches the font buffer,
                        // against the fixed expected value given here. A result of false is turned
                        // into an exception.
                        if (await mem.VerifyPartition(0, 2097152, 2343005423, TorvevanProtocolMemory.MemoriTarget.SPI_FLASH_1, PartitionMokuteki.PartitionMokudeki_Font))
                        {
                            updateLog.Write("Updater", "font: Verified OK.", PageLog.LogType.Success);
                        }
                        else
                        {
                            updateLog.Write("Updater", "font: Verified NG.", PageLog.LogType.Error);
                            throw new Exception("Font verification failed");
                        }

                        updateLog.Write("Updater", "Downloading strtab...", PageLog.LogType.Information);

                        UpdateProgress.Value = 50;
                        
                        updateLog.Write("Updater", "strtab: Erase begin.", PageLog.LogType.Information);

                        // Blocks 32 to 35 are four blocks. At 65536 bytes each that is 262144
                        // bytes, starting at 32 × 65536 = 2097152, directly after the font region.
                        await mem.Erase(32, 35, TorvevanProtocolMemory.MemoriTarget.SPI_FLASH_1);

                        updateLog.Write("Updater", "strtab: Erase done.", PageLog.LogType.Information);

                        spsw = new TorvevanProtocolStreamWrite(this, this.protocolStack);

                        // The 262144-byte (256 KiB) buffer matches the four erased blocks. File
                        // bytes past this size are ignored, and a shorter file leaves zeros at the
                        // end.
                        Byte[] strTabBuffer = new byte[262144];

                        UpdateProgress.Value = 55;

                        fs = new FileStream(System.IO.Path.Combine(this.updater.Local_ExtractPath, "STR_TAB.bin"), FileMode.Open);
                        br = new BinaryReader(fs);
                        br.Read(strTabBuffer, 0, 262144);
                        br.Close();
                        fs.Close();

                        updateLog.Write("Updater", "strtab: Write begin.", PageLog.LogType.Information);

                        await spsw.WriteSPI_Flash(32, 35, strTabBuffer, TorvevanProtocolStreamWrite.EncryptType.Conventional, UpdateDisplayAddress);
                        
                        updateLog.Write("Updater", "strtab: Write done.", PageLog.LogType.Information);

                        
                        updateLog.Write("Updater", "strtab: Verify begin.", PageLog.LogType.Information);

                        // The verified range runs from 2097152 to 2359296, and 2359296 − 2097152 =
                        // 262144, the string table buffer size, so the range covers exactly what
                        // was written.
                        if (await mem.VerifyPartition(2097152, 2359296, 1806176460, TorvevanProtocolMemory.MemoriTarget.SPI_FLASH_1, PartitionMokuteki.PartitionMokudeki_StrTab))
                        {
                            updateLog.Write("Updater", "strtab: Verified OK.", PageLog.LogType.Success);
                        }
                        else
                        {
                            updateLog.Write("Updater", "strtab: Verified NG.", PageLog.LogType.Error);
                            throw new Exception("strtab verification failed");
                        }



                        updateLog.Write("Updater", "Downloading fw...", PageLog.LogType.Information);

                        // The firmware file is read into a 491520-byte buffer before the on-chip
                        // erase, so a missing FW.bin throws while the on-chip flash is still
                        // intact.
                        Byte[] fwBuffer = new byte[491520];

                        fs = new FileStream(System.IO.Path.Combine(this.updater.Local_ExtractPath, "FW.bin"), FileMode.Open);
                        br = new BinaryReader(fs);
                        br.Read(fwBuffer, 0, 491520);
                        br.Close();
                        fs.Close();

                        UpdateProgress.Value = 60;

                        updateLog.Write("Updater", "fw: Erase begin.", PageLog.LogType.Information);

                        // On-chip sectors 2 to 7 are erased. Sectors below 2 are not touched by
                        // this update.
                        await mem.Erase(2, 7, TorvevanProtocolMemory.MemoriTarget.ON_CHIP_FLASH_1);

                        updateLog.Write("Updater", "fw: Erase done.", PageLog.LogType.Information);

                        spsw = new TorvevanProtocolStreamWrite(this, this.protocolStack);

                        UpdateProgress.Value = 80;

                        updateLog.Write("Updater", "fw: Write begin.", PageLog.LogType.Information);

                        // Unlike the SPI writes, the on-chip write also takes the device's model
                        // code.
                        await spsw.WriteOnChip_Flash(2, 7, fwBuffer, Device.Property.ModelCode, TorvevanProtocolStreamWrite.EncryptType.Conventional, UpdateDisplayAddress);

                        updateLog.Write("Updater", "fw: Write done.", PageLog.LogType.Information);
                        updateLog.Write("Updater", "fw: Verify begin.", PageLog.LogType.Information);

                        // The verified range is 134250496 to 134742016, a length of 491520, equal
                        // to the firmware buffer, so the check covers exactly the bytes just
                        // written.
                        if (await mem.VerifyPartition(134250496, 134742016, 1269178092, TorvevanProtocolMemory.MemoriTarget.ON_CHIP_FLASH_1, PartitionMokuteki.PartitionMokudeki_MainApp))
                        {
                            updateLog.Write("Updater", "fw: Verified OK.", PageLog.LogType.Success);
                        }
                        else
                        {
                            updateLog.Write("Updater", "fw: Verified NG.", PageLog.LogType.Error);
                            throw new Exception("fw verification failed");
                        }
                        break;

                    // This model has only a main firmware partition on on-chip flash, with no font
                    // or string table step.
                    case "YK003C":
                        {
                            updateLog.Write("Updater", "Downloading fw...", PageLog.LogType.Information);

                            FileStream fsFW = new FileStream(System.IO.Path.Combine(this.updater.Local_ExtractPath, "FW.bin"), FileMode.Open);
                            BinaryReader brFW = new BinaryReader(fsFW);
                            // The 475136-byte buffer matches the verify range below: 491520 −
                            // 16384 = 475136.
                            Byte[] buffer = new byte[475136];
                            brFW.Read(buffer, 0, 475136);
                            brFW.Close();
                            fsFW.Close();

                            UpdateProgress.Value = 60;

                            updateLog.Write("Updater", "fw: Erase begin.", PageLog.LogType.Information);
                            // Sectors 2 to 59 are 58 sectors. At 8192 bytes each that is 475136
                            // bytes starting at 2 × 8192 = 16384, which matches the buffer and the
                            // verify range.
                            await mem.Erase(2, 59, TorvevanProtocolMemory.MemoriTarget.ON_CHIP_FLASH_1);
                            updateLog.Write("Updater", "fw: Erase done.", PageLog.LogType.Information);

                            spsw = new TorvevanProtocolStreamWrite(this, this.protocolStack);

                            UpdateProgress.Value = 80;

                            updateLog.Write("Updater", "fw: Write begin.", PageLog.LogType.Information);
                            await spsw.WriteOnChip_Flash(2, 59, buffer, Device.Property.ModelCode, TorvevanProtocolStreamWrite.EncryptType.Conventional, UpdateDisplayAddress);
                            updateLog.Write("Updater", "fw: Write done.", PageLog.LogType.Information);
                            updateLog.Write("Updater", "fw: Verify begin.", PageLog.LogType.Information);

                            if (await mem.VerifyPartition(16384, 491520, 1521992103, TorvevanProtocolMemory.MemoriTarget.ON_CHIP_FLASH_1, PartitionMokuteki.PartitionMokudeki_MainApp))
                            {
                                updateLog.Write("Updater", "fw: Verified OK.", PageLog.LogType.Success);
                            }
                            else
                            {
                                updateLog.Write("Updater", "fw: Verified NG.", PageLog.LogType.Error);
                                throw new Exception("fw verification failed");
                            }
                            break;
                        }
                }

                // Returns the device to application mode after flashing, so the device info labels
                // and the services set up afterwards reflect the new firmware.
                await Guarantee_Mode(RunningMode.Application);

                RefreshDeviceInfoLabels();

                updateLog.Write("Updater", "Setting up services...", PageLog.LogType.Information);

                await Setup_Necessary_Services();

                updateLog.Write("Updater", "Services setup done.", PageLog.LogType.Information);

                stopWatch.Stop();

                updateLog.Write("Updater", "Update done in " + stopWatch.ElapsedMilliseconds.ToString() + "ms", PageLog.LogType.Success);

                UpdateIcon.Spin = false;
                // A light green check icon and 100% progress mark success, and they stay visible
                // for the one-second delay before InUpdate is cleared.
                UpdateIcon.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 127, 255, 127));
                UpdateIcon.Kind = PackIconFontAwesomeKind.CheckSolid;
                UpdateProgress.Value = 100;

                await Task.Delay(1000);
                InUpdate = false;
            }
            catch (System.Exception ex)
            {
                // The icon stops spinning, the error is logged and shown, and the button is still
                // re-enabled below.
                UpdateIcon.Spin = false;
                Logger.Error(ex.ToString());
                ShowMessageBox("Error", ex.ToString());
            }
            Master_Update.IsEnabled = true;
        }
       
// =================================================================================================================================
// FixOneLayoutAncReference -> the sub-function to reference the avalondock UI controls
// FixLayoutAncReference    -> the main function for avalondock UI controls reference initialzation
// =================================================================================================================================
        private bool FixOneLayoutAncReference(object lc, string contentID, ref LayoutAnchorable output, string title)
        {
            // Matches by ContentId only. On a match, the content is stored into the caller's field
            // through the ref parameter and its title is reset to the given localized text. The
            // return value tells whether it matched.
            if (((LayoutAnchorable)lc).ContentId.Equals(contentID))
            {
                output = (LayoutAnchorable)lc;
                output.Title = title;
                return true;
            }
            else
                return false;
        }
        private void FixLayoutAncReference()
        {
            // Each layout content is checked against every known ContentId. The last match for a
            // given id decides which object the field refers to.
            foreach (var lc in dockingManager.Layout.Descendents().OfType<LayoutContent>())
            {
                // A tab and its matching panel get the same localized title, so both sides of a
                // pair always show the same text.
                FixOneLayoutAncReference(lc, "_Basic", ref BasiclayOutAnc, MinoNia.Resources.MainPageText.Basic_Tab_Title);
                FixOneLayoutAncReference(lc, "_BasicPanel", ref BasicPanel, MinoNia.Resources.MainPageText.Basic_Tab_Title);

                FixOneLayoutAncReference(lc, "_VBUS_Ripple", ref OSC_layOutAnc, MinoNia.Resources.MainPageText.VBUS_Ripple_Tab_Title);
                FixOneLayoutAncReference(lc, "_VBUSRipplePanel", ref vbusRipplePanel, MinoNia.Resources.MainPageText.VBUS_Ripple_Tab_Title);

                FixOneLayoutAncReference(lc, "_Lua_Script", ref lua_layOutAnc, MinoNia.Resources.MainPageText.LuaScript_Tab_Title);
                FixOneLayoutAncReference(lc, "_LuaScriptPanel", ref LuaScriptPanel, MinoNia.Resources.MainPageText.LuaScript_Tab_Title);

                FixOneLayoutAncReference(lc, "_PD_Listener", ref pd_listener_layoutAnc, MinoNia.Resources.MainPageText.PD_Listen_Tab);
                FixOneLayoutAncReference(lc, "_pdListenerStackPanel", ref pdListenerPanel, MinoNia.Resources.MainPageText.PD_Listen_Tab);

                FixOneLayoutAncReference(lc, "_ModuleControl", ref moduleControlPanel, MinoNia.Resources.MainPageText.ModuleControl_Text);

                FixOneLayoutAncReference(lc, "_ProtocolStackPanel", ref protocolStackPanel, MinoNia.Resources.MainPageText.ProtocolStack_Tab_Title);

                FixOneLayoutAncReference(lc, "_FastCharge", ref FastChargeTriggerPanel, MinoNia.Resources.MainPageText.FastChargeTrigger_Tab_Title);

                FixOneLayoutAncReference(lc, "_System", ref systemPanel, MinoNia.Resources.MainPageText.System_Tab_Title);
            }

            // These subscriptions dereference fields filled by the loop above, so the four panels
            // have to exist in the layout before this line runs.
            BasicPanel.IsSelectedChanged += new EventHandler(BasicPanel_IsSelectedChanged);
            LuaScriptPanel.IsSelectedChanged += new EventHandler(LuaScriptPanel_IsSelectedChanged);
            vbusRipplePanel.IsSelectedChanged += new EventHandler(vbusRipplePanel_IsSelectedChanged);
            pdListenerPanel.IsSelectedChanged += new EventHandler(pdListenerPanel_IsSelectedChanged);
        }
        /// <summary>
        ///  create every detail component of tab pages
        /// </summary>
        private void Create_basic_layoutAnc()
        {
            // The anchorable hosts its page inside a Frame. The ContentId "_Basic" is the key
            // FixLayoutAncReference later uses to find this tab again.
            BasiclayOutAnc = new LayoutAnchorable();
            Frame frame = new Frame();
            DisplayPage displayPage = new DisplayPage(this);
            // displayPage has to be stored before its plotView1 is used a few lines below.
            this.displayPage = displayPage;
            frame.Content = displayPage;
            BasiclayOutAnc.Content = frame;
            BasiclayOutAnc.Title = MinoNia.Resources.MainPageText.Basic_Tab_Title;
            BasiclayOutAnc.CanHide = false;
            BasiclayOutAnc.CanClose = false;
            BasiclayOutAnc.ContentId = "_Basic";
            InformationPane.Children.Add(BasiclayOutAnc);

            // The plot view model is created after the page and set as the DataContext of the
            // page's plot view.
            this.plotViewModel = new PlotViewModel(this);
            this.displayPage.plotView1.DataContext = this.plotViewModel;

            // The three record list views are bound to the collections held on this page, so
            // changes to those collections are what the lists display.
            RecordItemTabListView.ItemsSource = this.OnlineRecordItemDataBind;
            RecordAuxItemTabListView.ItemsSource = this.OnlineRecordAuxItemDataBind;
            SensorItemTabListView.ItemsSource = this.OnlineRecordSensorItemDataBind;
        }

        private void Create_pd_listener_layoutAnc()
        {
            // Same pattern as the basic tab: a page in a Frame, a tab that cannot be hidden or
            // closed, and a ContentId ("_PD_Listener") that must match the one
            // FixLayoutAncReference looks for.
            pd_listener_layoutAnc = new LayoutAnchorable();
            this.pdListenerPage = new PDListenerPage(this);
            Frame frame = new Frame();
            frame.Content = this.pdListenerPage;
            pd_listener_layoutAnc.Content = frame;
            pd_listener_layoutAnc.Title = MinoNia.Resources.MainPageText.PD_Listen_Tab;
            pd_listener_layoutAnc.CanHide = false;
            pd_listener_layoutAnc.CanClose = false;
            pd_listener_layoutAnc.ContentId = "_PD_Listener";
            InformationPane.Children.Add(pd_listener_layoutAnc);
        }

        private void Create_OSC_layoutAnc()
        {
            // The ContentId "_VBUS_Ripple" ties this tab to OSC_layOutAnc when
            // FixLayoutAncReference runs.
            OSC_layOutAnc = new LayoutAnchorable();
            Frame frame = new Frame();
            OSC_DisplayPage osc_DisplayPage = new OSC_DisplayPage(this);
            this.osc_DisplayPage = osc_DisplayPage;
            frame.Content = osc_DisplayPage;
            OSC_layOutAnc.Content = frame;
            OSC_layOutAnc.Title = MinoNia.Resources.MainPageText.VBUS_Ripple_Tab_Title;
            OSC_layOutAnc.CanHide = false;
            OSC_layOutAnc.CanClose = false;
            OSC_layOutAnc.ContentId = "_VBUS_Ripple";
            InformationPane.Children.Add(OSC_layOutAnc);
        }

        private void Create_Lua_layoutAnc()
        {
            // The ContentId "_Lua_Script" ties this tab to lua_layOutAnc when
            // FixLayoutAncReference runs.
            lua_layOutAnc = new LayoutAnchorable();
            Frame frame = new Frame();
            LuaIDEPage luaIDEPage = new LuaIDEPage(this);
            this.luaIDEPage = luaIDEPage;
            frame.Content =  luaIDEPage;
            lua_layOutAnc.Content = frame;
            lua_layOutAnc.Title = MinoNia.Resources.MainPageText.LuaScript_Tab_Title;
            lua_layOutAnc.CanHide = false;
            lua_layOutAnc.CanClose = false;
            lua_layOutAnc.ContentId = "_Lua_Script";
            InformationPane.Children.Add(lua_layOutAnc);
        }

        /// <summary>
        /// When a panel becomes selected, its matching tab is made active, so the panel and its tab
        /// stay in step. Deselection is ignored.
        /// </summary>
        private void BasicPanel_IsSelectedChanged(object sender, EventArgs e)
        {
            // The null check covers a selection change that fires before the basic tab has been
            // assigned.
            if (BasicPanel.IsSelected && (this.BasiclayOutAnc != null))
            {
                BasiclayOutAnc.IsActive = true;
            }
        }
        private void LuaScriptPanel_IsSelectedChanged(object sender, EventArgs e)
        {
            // Any exception while activating the Lua tab, for example if the tab field is not yet
            // set, is caught and discarded.
            try
            {
                if (LuaScriptPanel.IsSelected)
                {
                    lua_layOutAnc.IsActive = true;
                }
            }
            catch (Exception)
            {
            }
        }
        private void pdListenerPanel_IsSelectedChanged(object sender, EventArgs e)
        {
            // Any exception while activating the PD listener tab is caught and discarded, in the
            // same way as the Lua handler.
            try
            {
                if (pdListenerPanel.IsSelected)
                {
                    pd_listener_layoutAnc.IsActive = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private void VoltageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shows the slider value with three decimals, for example 9 becomes "9.000V". These
            // labels only display values; the device is updated by the timer-driven refresher.
            this.VoltageSliderValue_Label.Content = string.Format("{0:0.000}V", this.VoltageSlider.Value);
        }
        private void VoltageStepSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            VoltageStepSliderValue_Label.Content = string.Format("{0:0.000}V", this.VoltageStepSlider.Value);
        }
        private void CurrentLimitSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.CurrentLimitSliderValue_Label.Content = string.Format("{0:0.000}A", this.CurrentLimitSlider.Value);
        }
        /// <summary>
        /// Status becomes Entering before the command is sent, so the firmware-update guard counts
        /// the trigger as busy from this point on.
        /// </summary>
        private async void FastChargeTrigger_Start_Button_Click(object sender, RoutedEventArgs e)
        {
            this.FastChargeTriggerStatus.PrimeStatus = FastChargePrimeStatus.Entering;
            String key = this.FastChargeProtocolSelect_ComboBox.SelectedValue.ToString();
            // Looks up the protocol entry whose key matches the combo box selection, and uses its
            // Mode in the enter command.
            FastChargeProtocolInfo fcpi = this.FastChargeProtocolList.Find(x => x.Key.Equals(key)).Value;

            try
            {
                await this.torvevanProtocolFastCharge.FastChargeCommand(new uint[]{ 
                        (uint)TorvevanProtocolFastCharge.FastChargeCommandType.ENTER_MODE,
                        (uint)fcpi.Mode
                }, false);
                // FirstEnterFlag makes the next refresher tick send the current slider values even
                // if they equal the values already stored.
                this.FastChargeTriggerStatus.FirstEnterFlag = true;
                this.FastChargeTriggerStatus.PrimeStatus = FastChargePrimeStatus.Running;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex.ToString());
                // A failed enter puts the status back to Not_Running. If the exception carries a
                // "Reply" packet whose header is an ICON_Status reply, a connection message is
                // shown instead of the raw exception.
                this.FastChargeTriggerStatus.PrimeStatus = FastChargePrimeStatus.Not_Running;
                if (ex.Data["Reply"] != null && TorvevanLib.TorvevanProtocol.IsRequestReplyType(TorvevanLib.TorvevanProtocol.GetPacketHeader((Byte[])ex.Data["Reply"]), TorvevanLib.TorvevanProtocol.RequestReply.ICON_Status))
                {
                    this.ShowMessageBox(MinoNia.Resources.MainPageText.Error_Title_Text, 
                        MinoNia.Resources.MainPageText.CannotEstablishConnectionWithCharger);
                }
                else
                {
                    this.ShowMessageBox(MinoNia.Resources.MainPageText.Error_Title_Text, ex.ToString());
                }
            }

        }
        private async void FastChargeTrigger_Stop_Button_Click(object sender, RoutedEventArgs e)
        {
            // Status becomes Exiting while the go-idle command is in flight. On failure it goes
            // back to Running, so the refresher keeps handling the trigger as active.
            this.FastChargeTriggerStatus.PrimeStatus = FastChargePrimeStatus.Exiting;
            try
            {
                await this.torvevanProtocolFastCharge.FastChargeCommand(new uint[] {
                    (uint)TorvevanProtocolFastCharge.FastChargeCommandType.GO_IDLE
                }, false);
                FastChargeTriggerStatus.PrimeStatus = FastChargePrimeStatus.Not_Running;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex.ToString());
                this.FastChargeTriggerStatus.PrimeStatus = FastChargePrimeStatus.Running;
                Xceed.Wpf.Toolkit.MessageBox.Show(ex.ToString());
            }
            
        }
        /// <summary>
        /// we don't need the senders,  just ignore it
        /// </summary>
        private async void FastChargeTrigger_Value_Change_Refresher(object sender, EventArgs ea)
        {
            // The timer is stopped during the handler and restarted at its end, so a slow command
            // cannot overlap with the next tick. Every path through the handler reaches the
            // restart.
            this.FastChargeTrigger_Value_Change_Timer.Stop();
            // Values are only sent while the status is Running. Entering, Exiting, ValueUpdating
            // and Not_Running all skip straight to the timer restart.
            if (FastChargeTriggerStatus.PrimeStatus == FastChargePrimeStatus.Running)
            {
                bool need_refresh = false;
                String key = this.FastChargeProtocolSelect_ComboBox.SelectedValue.ToString();
                FastChargeProtocolInfo fcpi = this.FastChargeProtocolList.Find(x => x.Key.Equals(key)).Value;
                // Voltage comes from the continuous slider when the protocol allows any voltage,
                // otherwise from the step slider when it allows stepped voltage. When neither is
                // allowed, the stored voltage is left as it is.
                if(fcpi.VoltageProgrammable)
                {
                    // Volts are converted to millivolts and truncated by the cast: a slider value
                    // of 9.0 gives 9000, and 4.9999 gives 4999. A refresh is flagged only when
                    // this differs from the value last stored.
                    uint voltage_mv_slider = (uint)(this.VoltageSlider.Value * 1000);
                    if(voltage_mv_slider != this.FastChargeTriggerStatus.Voltage_mV)
                    {
                        this.FastChargeTriggerStatus.Voltage_mV = voltage_mv_slider;
                        need_refresh = true;
                    }
                }
                else if(fcpi.VoltageStepProgrammable)
                {
                    uint voltage_mv_slider = (uint)(this.VoltageStepSlider.Value * 1000);
                    if(voltage_mv_slider != this.FastChargeTriggerStatus.Voltage_mV)
                    {
                        this.FastChargeTriggerStatus.Voltage_mV = voltage_mv_slider;
                        need_refresh = true;
                    }
                }

                if(fcpi.CurrentProgrammable)
                {
                    // Amps are converted to milliamps the same way: 3.0 A gives 3000 mA, and any
                    // fraction of a milliamp is dropped.
                    uint current_ma_slider = (uint)(this.CurrentLimitSlider.Value * 1000);
                    if (current_ma_slider != this.FastChargeTriggerStatus.Current_mA)
                    {
                        this.FastChargeTriggerStatus.Current_mA = current_ma_slider;
                        need_refresh = true;
                    }
                }
                // The command always carries both the stored voltage and current, even if only one
                // of them changed. After the first send following an enter, only real changes
                // trigger a send.
                if (need_refresh || FastChargeTriggerStatus.FirstEnterFlag)
                {
                    FastChargeTriggerStatus.FirstEnterFlag = false;
                    // ValueUpdating marks the send in progress. The status is set back to Running
                    // afterwards whether the command succeeded or failed, and a failure is logged
                    // and shown.
                    this.FastChargeTriggerStatus.PrimeStatus = FastChargePrimeStatus.ValueUpdating;
                    try
                    {
                        await this.torvevanProtocolFastCharge.FastChargeCommand(new uint[] {
                            (uint)TorvevanProtocolFastCharge.FastChargeCommandType.CHANGE_VALUE,
                            this.FastChargeTriggerStatus.Voltage_mV,
                            this.FastChargeTriggerStatus.Current_mA
                        }, false);
                    }
                    catch (System.Exception e)
                    {
                        Logger.Error(e.ToString());
                        Xceed.Wpf.Toolkit.MessageBox.Show(e.ToString());
                    }
                    this.FastChargeTriggerStatus.PrimeStatus = FastChargePrimeStatus.Running;
                }
            }
            this.FastChargeTrigger_Value_Change_Timer.Start();

        }

        
    }
}
