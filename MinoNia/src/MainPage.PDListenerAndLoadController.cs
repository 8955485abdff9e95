/*
 * Drives several parts of the main page's device panel: VBUS high-speed sampling settings, a PD
 * packet listener that can be saved to and loaded from record files, docking-layout persistence,
 * the derived power, energy and capacity record items, and an electronic-load controller. The PD
 * listener's start handler registers a callback that fills both the listener page and
 * PD_RawReports; the save handler writes PD_RawReports to a record, and the load handler refills
 * both from one. The load controller shares LoadConSemaphore between the start button and a 100 ms
 * DispatcherTimer, so a tick never sends commands while the open/setup/turn-on sequence is still
 * running. Slider handlers only raise LoadCon_Value_Changed, and the timer tick turns that flag
 * into device commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorvevanLib;
using System.IO;
using NLog;
using Microsoft.Win32;
using MinoNia;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Diagnostics;
using MinoNia.Resources;
using System.Text;

namespace MinoNia
{
    /// <summary>
    /// Logik für MainPage.xaml
    /// </summary>

    public partial class MainPage : Page
    {
        private void VBUSHighSpeed_Update()
        {
            // The slider value is an index into the device's frequency table, and the entry is
            // scaled by 1e6, e.g. an entry of 2.5 gives 2500000 and the label "2.50Msps".
            Freq_VBUSHighSpeedSample = (int)(Device.Property.VBUSSampleFreq[(int)VBUSHighSpeedSampleRateSlider.Value] * 1e6);
            // The label can still be null if the slider raises ValueChanged while the XAML is
            // still loading, before the label exists.
            if (VBUSHighSpeedSampleRateLabel != null)
                VBUSHighSpeedSampleRateLabel.Content = string.Format("{0:0.00}Msps", Freq_VBUSHighSpeedSample / 1.0e6);

            // The total sample time depends on both the rate and the sample count, so it is
            // recomputed on every change to either one.
            CalAndDisplayTotalSampleTime();

            // Raised only after the new frequency and the total time are in place.
            VBUSHighSpeedSampleRateChanged = true;
        }

        private void VBUSHighSpeedSampleRateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The frequency table lives on Device.Property, so slider changes made before the
            // device properties are loaded are ignored.
            if (Device.Property != null)
            {
                VBUSHighSpeed_Update();
            }
        }

        private void VBUSHighSpeedSampleCountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Unlike the rate slider, this one indexes a local table, so no device is needed; e.g.
            // 16384 samples show as "16.0K".
            Buffer_SampleCount = VBUSSampleBufferSizeTab[(int)VBUSHighSpeedSampleCountSlider.Value];
            if (VBUSHighSpeedSampleCountLabel != null)
                VBUSHighSpeedSampleCountLabel.Content = string.Format("{0:0.0}K", Buffer_SampleCount / 1024.0);

            CalAndDisplayTotalSampleTime();
        }

        #region PDListener

        private void PDListenerHandler_Callback(byte[] packet)
        {
            // Drops the first 9 bytes of the incoming packet and keeps at most the next 64 as the
            // report; the same array is then shared by the page and the list.
            byte[] rawData = packet.Skip(9).Take(64).ToArray();
            pdListenerPage.Add_RawReport(rawData);
            PD_RawReports.Add(rawData);
        }

        /// <summary>
        /// The start button stays disabled until setup either succeeds, which enables stop, or
        /// fails, which re-enables start.
        /// </summary>
        private async void PD_Listener_Start_Button_Click(object sender, RoutedEventArgs e)
        {
            UI_WorkAround_Start_Button_IsEnabled(false, PD_Listener_Start_Button);
            // Both the visible list and the raw list are cleared before the new session, so a
            // later save holds only this session's packets.
            pdListenerPage.Clear();
            PD_RawReports.Clear();
            try
            {
                torvevanPDListener = new TorvevanProtocolPDListener(protocolStack);
                await torvevanPDListener.PDListenerHandler_Setup(PDListenerHandler_Callback);
            }
            catch (Exception re)
            {
                ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
                UI_WorkAround_Start_Button_IsEnabled(true, PD_Listener_Start_Button);
                return;
            }
            UI_WorkAround_Stop_Button_IsEnabled(true, PD_Listener_Stop_Button);
            // Save and open stay disabled while listening, so PD_RawReports is neither written out
            // nor replaced while the callback is still adding to it.
            SaveListenerButton.IsEnabled = false;
            OpenListenerButton.IsEnabled = false;
            // Recorded only after setup succeeds; it becomes the record's start time when the
            // packets are saved.
            PD_Listener_Start_Time = DateTime.UtcNow;
        }

        private void SaveListenerButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // The default name starts with the local time down to ten-thousandths of a second, so
            // repeated saves get different names.
            dlg.FileName = DateTime.Now.ToString("yyyy-MM-dd HH mm ss.ffff") + " PD_Packets";
            dlg.DefaultExt = ".TorvevanRec";
            dlg.Filter = "Torvevan Record (*.TorvevanRec) |*.TorvevanRec";

            var recordDirectory = MinoNia.SemiConstants.RecordDirectory;

            // CreateDirectory does nothing when the directory already exists, so this just makes
            // sure the dialog can open there.
            System.IO.Directory.CreateDirectory(recordDirectory); // Try to check existence of our record directory
            dlg.InitialDirectory = recordDirectory;
            var result = dlg.ShowDialog();

            if (result == true)
            {
                // Save PD Packets

                OnlineRecord recordWriter = new OnlineRecord(this, OnlineRecord.OperationMode.Writer);
                // The record takes the time the listener started, or the start time read from a
                // loaded file.
                recordWriter.RecordStartTime = PD_Listener_Start_Time;
                var RecordItemDescs = new List<OnlineRecord.RecordItemDescripter>();
                var RecordItemStrings = new List<byte[]>();

                // The record has a single item, "PD_Packet", marked as not for display; the loader
                // looks it up by that exact key.
                var RecordItemDescOne = new OnlineRecord.RecordItemDescripter();
                RecordItemDescOne.Reserved = 0;
                RecordItemDescOne.FactorToInternational = 1e-3;
                RecordItemDescOne.ItemDataType = (byte)OnlineRecord.RecordItemDataType.INT8;
                RecordItemDescOne.ItemType = (byte)OnlineRecord.RecordItemType.NOT_FOR_DISPLAY;
                byte[] RecordItemStringOne_Bytes = System.Text.Encoding.ASCII.GetBytes("PD_Packet");
                RecordItemDescOne.ItemStringLength = (UInt16)RecordItemStringOne_Bytes.Length;
                RecordItemDescs.Add(RecordItemDescOne);
                RecordItemStrings.Add(RecordItemStringOne_Bytes);

                try
                {
                    // The fast type written here is what LoadListenerFromFile checks for before it
                    // accepts a file.
                    recordWriter.Create(RecordItemDescs, RecordItemStrings, dlg.FileName, OnlineRecord.FastType.TORVEVAN_PD_LISTENER_SERIALIZED);

                    foreach (var packetData in PD_RawReports)
                    {
                        // Each stored report is written as its own binary chunk in list order, so
                        // loading gives back the same sequence.
                        recordWriter.Write_Binary_Packet_DataChunk(packetData, 1);
                    }
                }
                catch (Exception re)
                {
                    ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
                }
                finally
                {
                    // Runs even when Create or a write throws, so the writer is closed on every
                    // path after the dialog is confirmed.
                    recordWriter.Close();
                }
            }
        }

        private void LoadListenerFromFile(string path)
        {
            // Loading checks three things before touching the current data: the file opens, it
            // carries the PD listener fast type, and it has the "PD_Packet" item. A failure at any
            // of these leaves the current list as it was.
            OnlineRecord recordReader = new OnlineRecord(this, OnlineRecord.OperationMode.Reader);
            try
            {
                recordReader.OpenRecord(path);
            }
            catch (Exception re)
            {
                ShowMessageBox("Error", "Failed to open record file " + path + "\r\n" + re.ToString());
                return;
            }
            // analyze the availability
            if (!recordReader.CheckFastType(OnlineRecord.FastType.TORVEVAN_PD_LISTENER_SERIALIZED))
            {
                ShowMessageBox("Error", "The file is not generated by PD listener.");
                return;
            }
            // verify the existence of necessary tracker
            var item = recordReader.FindItemIndexByKey("PD_Packet");
            // A missing key gives a negative index.
            if (item < 0)
            {
                ShowMessageBox("Error", "Necessary track \"PD_Packet\" is not in the record. Load aborted.");
                return;
            }
            // fill in the list page; a later save holds only the loaded packets and start time
            pdListenerPage.Clear();
            PD_RawReports.Clear();
            // Taken from the file, so saving again keeps the original start time and not the time
            // of loading.
            PD_Listener_Start_Time = recordReader.RecordStartTime;
            while (true)
            {
                try
                {
                    // Any exception here, whether end of data or a read error, ends the loop and
                    // keeps the packets read so far.
                    var rawPacket = recordReader.PureBinPacket_ReadNext();
                    pdListenerPage.Add_RawReport(rawPacket);
                    PD_RawReports.Add(rawPacket);
                }
                catch (Exception)
                {
                    // Means that end of record has been reached
                    break;
                }
            }
        }

        private void OpenListenerButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Torvevan Record (*.TorvevanRec) |*.TorvevanRec";

            var result = dlg.ShowDialog();

            if (result == true)
            {
                // The dialog starts in its default folder, not in the record directory the save
                // dialog uses.
                LoadListenerFromFile(dlg.FileName);
            }
        }

        private async void PD_Listener_Stop_Button_Click(object sender, RoutedEventArgs e)
        {
            // Stopping calls the same setup method with a null callback, and a successful return
            // counts as stopped.
            UI_WorkAround_Stop_Button_IsEnabled(false, PD_Listener_Stop_Button);
            try
            {
                await torvevanPDListener.PDListenerHandler_Setup(null);
            }
            catch (Exception re)
            {
                // The listener may still be filling PD_RawReports, so save and open stay disabled.
                ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
                UI_WorkAround_Stop_Button_IsEnabled(true, PD_Listener_Stop_Button);
                return;
            }
            // Start, save and open are re-enabled only after the stop call succeeds.
            UI_WorkAround_Start_Button_IsEnabled(true, PD_Listener_Start_Button);
            SaveListenerButton.IsEnabled = true;
            OpenListenerButton.IsEnabled = true;
        }
        #endregion

        #region TorvevanAVDock

        /// <summary>
        /// Each device name gets its own layout file, "MainPage-" plus deviceName in the layout
        /// directory.
        /// </summary>
        private void Save_LayoutInfo()
        {
            try
            {
                Logger.Debug("Saving layout.");
                var layoutDirectory = MinoNia.SemiConstants.LayoutDirectory;

                // The directory must exist before StreamWriter can create the file inside it.
                System.IO.Directory.CreateDirectory(layoutDirectory); // Try to check existence of our layout directory

                var layoutSerializer = new Xceed.Wpf.AvalonDock.Layout.Serialization.XmlLayoutSerializer(dockingManager);

                using (var stream = new StreamWriter(layoutDirectory + "\\MainPage-" + deviceName))
                    layoutSerializer.Serialize(stream);
                Logger.Debug("Layout saved.");
            }
            catch(Exception e)
            {
                // Failures are only logged, so a layout that cannot be written never interrupts
                // the caller.
                Logger.Warn(e.ToString());
            }
        }

        /// <summary>
        /// Reads the same per-device file that Save_LayoutInfo writes. A missing file, e.g. the
        /// first run for a device, is logged as a warning and not shown to the user.
        /// </summary>
        private void Retrieve_LayoutInfo()
        {
            try
            {
                Logger.Debug("Layout retrieving.");
                var layoutDirectory = MinoNia.SemiConstants.LayoutDirectory;

                var layoutSerializer = new Xceed.Wpf.AvalonDock.Layout.Serialization.XmlLayoutSerializer(dockingManager);

                using (var stream = new StreamReader(layoutDirectory + "\\MainPage-" + deviceName))
                    layoutSerializer.Deserialize(stream);
                Logger.Debug("Layout retrieved.");
            }
            catch(Exception e)
            {
                Logger.Warn(e.ToString());
            }
        }

        /// <summary>
        /// Unlike the save and retrieve methods, this has no try block, so a missing or unreadable
        /// default layout file throws to the caller.
        /// </summary>
        public void Reset_Layout()
        {
            Logger.Debug("Layout reset attempt.");
            var defaultLayoutDirectory = MinoNia.SemiConstants.DefaultLayoutDirectory;

            var layoutSerializer = new Xceed.Wpf.AvalonDock.Layout.Serialization.XmlLayoutSerializer(dockingManager);

            using (var stream = new StreamReader(defaultLayoutDirectory + "\\MainPage-Default"))
                layoutSerializer.Deserialize(stream);
            // Runs after deserialization, once the docking manager holds the freshly loaded
            // layout, and before the Lua IDE page resets its own layout.
            FixLayoutAncReference();
            luaIDEPage.Reset_Layout();
            Logger.Debug("Layout reset done.");
        }

        #endregion

        #region RecordPage

        /// <summary>
        /// Derived items follow their source items: PBUS and Energy can be recorded and displayed
        /// only when both VBUS and IBUS can, and Capacity follows IBUS alone. Each lookup that is
        /// missing from its dictionary throws, and the catch turns that into an index of -1.
        /// </summary>
        private void AuxRecordItemListView_ReEvaluate()
        {
            int IndexVBUS, IndexIBUS, IndexPBUS, IndexEnergy, IndexCapacity;
            try
            {
                IndexVBUS = OnlineRecordItemDataBind_IndexDict["VBUS"];
            }
            catch (Exception)
            {
                IndexVBUS = -1;
            }
            try
            {
                IndexIBUS = OnlineRecordItemDataBind_IndexDict["IBUS"];
            }
            catch (Exception)
            {
                IndexIBUS = -1;
            }
            try
            {
                IndexPBUS = OnlineRecordAuxItemDataBind_IndexDict["PBUS"];
            }
            catch (Exception)
            {
                IndexPBUS = -1;
            }
            try
            {
                IndexEnergy = OnlineRecordAuxItemDataBind_IndexDict["Energy"];
            }
            catch (Exception)
            {
                IndexEnergy = -1;
            }

            try
            {
                IndexCapacity = OnlineRecordAuxItemDataBind_IndexDict["Capacity"];
            }
            catch (Exception)
            {
                IndexCapacity = -1;
            }

            // An aux item is updated only when it exists; the VBUS and IBUS indices are used as
            // they were looked up.
            if (IndexPBUS != -1)
            {
                OnlineRecordAuxItemDataBind[IndexPBUS].IsDisplayEnabledChangeable = OnlineRecordItemDataBind[IndexVBUS].IsDisplayEnabledChangeable && OnlineRecordItemDataBind[IndexIBUS].IsDisplayEnabledChangeable;
                OnlineRecordAuxItemDataBind[IndexPBUS].RecordEnabled = OnlineRecordItemDataBind[IndexVBUS].RecordEnabled && OnlineRecordItemDataBind[IndexIBUS].RecordEnabled;
            }
            if (IndexEnergy != -1)
            {
                OnlineRecordAuxItemDataBind[IndexEnergy].IsDisplayEnabledChangeable = OnlineRecordItemDataBind[IndexVBUS].IsDisplayEnabledChangeable && OnlineRecordItemDataBind[IndexIBUS].IsDisplayEnabledChangeable;
                OnlineRecordAuxItemDataBind[IndexEnergy].RecordEnabled = OnlineRecordItemDataBind[IndexVBUS].RecordEnabled && OnlineRecordItemDataBind[IndexIBUS].RecordEnabled;
            }
            if (IndexCapacity != -1)
            {
                OnlineRecordAuxItemDataBind[IndexCapacity].RecordEnabled = OnlineRecordItemDataBind[IndexIBUS].RecordEnabled;
                OnlineRecordAuxItemDataBind[IndexCapacity].IsDisplayEnabledChangeable = OnlineRecordItemDataBind[IndexIBUS].IsDisplayEnabledChangeable;
            }

            // Run last, so the display page's max/min tree is rebuilt with the updated flags.
            displayPage.MaxMinTreeView_SetItems();
        }

        /// <summary>
        /// Builds the three derived items in a fixed order: PBUS, Energy, Capacity. The list is
        /// cleared first, so calling this again does not add duplicates.
        /// </summary>
        private void InitializeAuxRecordItemTab()
        {
            OnlineRecordAuxItemDataBind.Clear();
            var toAdd = new OnlineRecordItemDataBind_t(this);
            toAdd.SelectedColor = new Color() { R = 255, G = 0, B = 0, A = 255 };
            toAdd.ItemName = "PBUS";
            toAdd.ItemUnit = "W";
            toAdd.ShowMaxMin = true;
            // All three items are dependent and start with display off; their record setting is
            // not user-changeable because AuxRecordItemListView_ReEvaluate derives it from VBUS
            // and IBUS.
            toAdd.isDependent = true;
            toAdd.displayEnabled = false;
            toAdd.IsRecordEnabledChangeable = false;
            toAdd.toGround = true;
            toAdd.IsToGroundChangeable = false;
            // The tracker shows the x value with "ms" and the item's value to five decimals with
            // its unit.
            toAdd.TrackerFormatter = "{1}:{2}ms\n{0}:{4:0.00000}W";
            OnlineRecordAuxItemDataBind.Add(toAdd);

            toAdd = new OnlineRecordItemDataBind_t(this);
            toAdd.SelectedColor = new Color() { R = 255, G = 0, B = 255, A = 255 };
            toAdd.ItemName = "Energy";
            toAdd.ItemUnit = "Wh";
            toAdd.isDependent = true;
            toAdd.displayEnabled = false;
            toAdd.IsRecordEnabledChangeable = false;
            toAdd.toGround = true;
            toAdd.IsToGroundChangeable = false;
            toAdd.TrackerFormatter = "{1}:{2}ms\n{0}:{4:0.00000}Wh";
            // Energy and Capacity set a grid rounding of 0.005, while PBUS keeps the default and
            // also turns on ShowMaxMin.
            toAdd.GridRounding = 0.005f;
            OnlineRecordAuxItemDataBind.Add(toAdd);

            toAdd = new OnlineRecordItemDataBind_t(this);
            toAdd.SelectedColor = new Color() { R = 255, G = 255, B = 255, A = 255 };
            toAdd.ItemName = "Capacity";
            toAdd.ItemUnit = "Ah";
            toAdd.isDependent = true;
            toAdd.displayEnabled = false;
            toAdd.IsRecordEnabledChangeable = false;
            toAdd.toGround = true;
            toAdd.IsToGroundChangeable = false;
            toAdd.TrackerFormatter = "{1}:{2}ms\n{0}:{4:0.00000}Ah";
            toAdd.GridRounding = 0.005f;
            OnlineRecordAuxItemDataBind.Add(toAdd);
        }

        #endregion

        #region LoadMode

        private void LoadConReportHandler(byte[] packet)
        {
            // Skips 9 bytes and converts the next 12 into the report struct; LoadConReport_Now is
            // then read by the timer tick for its stop check.
            byte[] packetData = packet.Skip(9).Take(12).ToArray();
            LoadConReport_Now = (TorvevanProtocolLoadCon.LoadConReport_t)new ByteStructConverter().BytesToStruct(packetData, typeof(TorvevanProtocolLoadCon.LoadConReport_t));
            // unified kelvin to celcius
            LoadConStatus_Local.T_Core = LoadConReport_Now.TemperatureCore - 273.15f;
            LoadConStatus_Local.T_User = LoadConReport_Now.TemperatureExt - 273.15f;
            LoadConStatus_Local.DP_TCore.data = LoadConStatus_Local.T_Core;
            LoadConStatus_Local.DP_TUser.data = LoadConStatus_Local.T_User;

            LoadCon_RunningStatus_Label.Content = LoadConPrimeStatusToString((TorvevanProtocolLoadCon.LoadConPrimeStatus)LoadConReport_Now.PrimeStatus);

            // The labels get the raw report values, while the local status above holds the Celsius
            // values.
            LoadCon_UserTemperature_Label.Content = PrintTemperature_ZEDAI(LoadConReport_Now.TemperatureExt);
            LoadCon_CoreTemperature_Label.Content = PrintTemperature_ZEDAI(LoadConReport_Now.TemperatureCore);

            // This latch is only set here and only cleared when a ramp test starts, so a single
            // low-voltage report stops the current ramp on the next tick.
            if (LoadConReport_Now.PrimeStatus == (uint)TorvevanProtocolLoadCon.LoadConPrimeStatus.Low_Voltage_Pause)
                RampUpMode_Protected = true;
        }

        private string LoadConPrimeStatusToString(TorvevanProtocolLoadCon.LoadConPrimeStatus status)
        {
            switch (status)
            {
                case TorvevanProtocolLoadCon.LoadConPrimeStatus.Idle:
                    return MainPageText.LoadConPrimeStatus_Idle;
                case TorvevanProtocolLoadCon.LoadConPrimeStatus.Adjust_Failure:
                    return MainPageText.LoadConPrimeStatus_Adjust_Failure;
                case TorvevanProtocolLoadCon.LoadConPrimeStatus.Low_Voltage_Pause:
                    return MainPageText.LoadConPrimeStatus_Low_Voltage_Pause;
                case TorvevanProtocolLoadCon.LoadConPrimeStatus.OverPowerProtected:
                    return MainPageText.LoadConPrimeStatus_OverPowerProtected;
                case TorvevanProtocolLoadCon.LoadConPrimeStatus.OverTemperatureProtected:
                    return MainPageText.LoadConPrimeStatus_OverTemperatureProtected;
                case TorvevanProtocolLoadCon.LoadConPrimeStatus.Running:
                    return MainPageText.LoadConPrimeStatus_Running;
                case TorvevanProtocolLoadCon.LoadConPrimeStatus.TurnOffRequested:
                    return MainPageText.LoadConPrimeStatus_TurnOffRequested;
                case TorvevanProtocolLoadCon.LoadConPrimeStatus.TurnOnRequested:
                    return MainPageText.LoadConPrimeStatus_TurnOnRequested;
                // Any status not listed, e.g. a value added on the device side, shows as the fixed
                // string "Unknown".
                default:
                    return "Unknown";
            }
        }

        private async Task InitLoadConReport()
        {
            // Registers LoadConReportHandler, so every load report goes through it.
            await torvevanLoadCon.LoadConReporter_Setup(LoadConReportHandler, true);
        }

        /// <summary>
        /// Load commands take an array of uint, so float settings are passed through this helper
        /// before they are sent.
        /// </summary>
        private static uint SaveFloatAsUInt32(float val)
        {
            return TorvevanProtocol.ForceFloatAsUInt32(val);
        }

        void CannotChangeModeToolTipShow()
        {
            // Only one tooltip is created while the mouse stays over the tab; MouseLeave closes it
            // and clears the field, so the next blocked change can show it again.
            if (cannotChangeModeToolTip == null) {
                cannotChangeModeToolTip = new ToolTip();
                cannotChangeModeToolTip.Content = MainPageText.CannotChangeModeWhileRunning;
                cannotChangeModeToolTip.IsOpen = true;
            }
        }

        private void LoadConModeTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While a mode is running, the tab selection is put back to the last accepted index.
            // Setting SelectedIndex raises this handler again, but then it only sets the same
            // index once more.
            if (LoadCon_ModeNow != TorvevanProtocolLoadCon.LoadMode.None)
            {
                CannotChangeModeToolTipShow();
                e.Handled = true;
                LoadConModeTab.SelectedIndex = lstModeIndex;
            }
            // Updated on every call, so after a revert it still holds the running mode's tab.
            lstModeIndex = LoadConModeTab.SelectedIndex;
        }

        private void LoadConModeTab_MouseLeave(object sender, MouseEventArgs e)
        {
            if(cannotChangeModeToolTip != null)
            {
                cannotChangeModeToolTip.IsOpen = false;
                cannotChangeModeToolTip = null;
            }
        }

        private void ConstantCurrentSettingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The three slider handlers only raise the flag; the timer tick sends at most one
            // SETUP for several quick moves.
            LoadCon_Value_Changed = true;
        }

        private void ConstantPowerSettingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            LoadCon_Value_Changed = true;
        }

        private void ProtectionVoltageSettingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            LoadCon_Value_Changed = true;
        }

        private async void LoadConChangeTimer_Value_Change_Refresher(object sender, EventArgs ea)
        {
            // Returns at once while an earlier tick is still awaiting a command, so ticks do not
            // queue up behind the semaphore.
            if(LoadConChangeTimer_Value_Change_Refresher_ReEntry)
            {
                return;
            }

            // Shares the semaphore with the start button handler, so a tick never sends
            // SETUP while an OPEN/SETUP/TURNON sequence is in progress.
            await LoadConSemaphore.WaitAsync();
            LoadConChangeTimer_Value_Change_Refresher_ReEntry = true;
            // The timer is paused during the device work and restarted at the end, so the interval
            // counts from the end of this tick.
            LoadConChangeTimer.IsEnabled = false;
            try
            {
                // Mode None has no case, so ticks do nothing between runs.
                switch (LoadCon_ModeNow)
                {
                    case TorvevanProtocolLoadCon.LoadMode.ConstantCurrent:
                        // Only sends when a slider moved since the last tick, limiting device traffic
                        // to at most one SETUP per 100 ms interval.
                        if (LoadCon_Value_Changed)
                        {
                            // Cleared before the await, so a slider move during the send raises
                            // the flag again and is sent on the next tick.
                            LoadCon_Value_Changed = false;
                            await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_SETUP, new uint[] { (uint)TorvevanProtocolLoadCon.LoadMode.ConstantCurrent, SaveFloatAsUInt32((float)ConstantCurrentSettingSlider.Value / 1000f), SaveFloatAsUInt32((float)ProtectionVoltageSettingSlider.Value / 1000f) });
                        }
                        break;
                    case TorvevanProtocolLoadCon.LoadMode.ConstantPower:
                        if (LoadCon_Value_Changed)
                        {
                            LoadCon_Value_Changed = false;
                            await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_SETUP, new uint[] { (uint)TorvevanProtocolLoadCon.LoadMode.ConstantPower, SaveFloatAsUInt32((float)ConstantPowerSettingSlider.Value / 1000f), SaveFloatAsUInt32((float)ProtectionVoltageSettingSlider.Value / 1000f) });
                        }
                        break;
                    case TorvevanProtocolLoadCon.LoadMode.StepUp:
                        // The ramp target grows linearly with elapsed time: target = seconds ×
                        // slope/1000 + start/1000. E.g. after 2000 ms with slope 500 and start
                        // 1000, the target is 2 × 0.5 + 1.0 = 2.0.
                        float target = (float)((float)RampUpMode_Stopwatch.Elapsed.TotalMilliseconds / 1000f * ((float)LoadCon_RampupSlopeSlider.Value / 1000f) + StartCurrentSettingSlider.Value / 1000d);
                        // The ramp stops when the target reaches end/1000, when the protection
                        // latch is set, or when the latest report is Low_Voltage_Pause.
                        if (target >= (float)EndCurrentSettingSlider.Value / 1000f || RampUpMode_Protected || LoadConReport_Now.PrimeStatus == (uint)TorvevanProtocolLoadCon.LoadConPrimeStatus.Low_Voltage_Pause)
                        {
                            try
                            {
                                await LoadCon_Stop();
                            }
                            catch (Exception re)
                            {
                                Logger.Error(re.ToString());
                                ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
                                UI_WorkAround_Stop_Button_IsEnabled(true, LoadCon_Stop_Button);
                                Enable_RampUpAdjust_Controls(false);
                                // On a failed stop the mode stays StepUp, so the next tick tries the
                                // stop again.
                                break;
                            }
                            // Setting None here is what unlocks the mode tab and stops further ramp
                            // commands on later ticks.
                            LoadCon_ModeNow = TorvevanProtocolLoadCon.LoadMode.None;
                            // Cut off by protection or low voltage shows a different hint than a
                            // ramp that reached its end value.
                            if(RampUpMode_Protected || LoadConReport_Now.PrimeStatus == (uint)TorvevanProtocolLoadCon.LoadConPrimeStatus.Low_Voltage_Pause)
                                ShowMessageBox(MainPageText.Hint_Title_Text, MainPageText.RampUpTest_Cutoff);
                            else
                                ShowMessageBox(MainPageText.Hint_Title_Text, MainPageText.RampUpTest_Finished);
                        }
                        else
                            await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_SETUP, new uint[] { (uint)TorvevanProtocolLoadCon.LoadMode.ConstantCurrent, SaveFloatAsUInt32(target), SaveFloatAsUInt32((float)ProtectionVoltageSettingSlider.Value / 1000f) });
                        // Each ramp step goes to the device as a constant-current SETUP with the
                        // computed target, so the load follows the ramp in 100 ms steps.
                        break;
                }
            }
            catch (Exception re)
            {
                // A failed command, e.g. from an unplugged device, must not leave the
                // semaphore taken or the timer off, so it is logged and the tick ends below.
                Logger.Error(re.ToString());
            }
            // Reached on every path, including caught failures and the failed-stop break, so the
            // timer, the re-entry flag and the semaphore are always restored.
            LoadConChangeTimer.IsEnabled = true;
            LoadConChangeTimer_Value_Change_Refresher_ReEntry = false;
            LoadConSemaphore.Release();
        }

        /// <summary>
        /// Locks the ramp and protection-voltage inputs while a ramp runs, so the values used by
        /// the tick cannot change under it.
        /// </summary>
        private void Enable_RampUpAdjust_Controls(bool enable)
        {
            StartCurrentSettingSlider.IsEnabled = enable;
            StartCurrentSettingTextBox.IsEnabled = enable;
            EndCurrentSettingSlider.IsEnabled = enable;
            EndCurrentSettingTextBox.IsEnabled = enable;
            LoadCon_RampupSlopeTextBox.IsEnabled = enable;
            LoadCon_RampupSlopeSlider.IsEnabled = enable;

            ProtectionVoltageSettingSlider.IsEnabled = enable;
            ProtectionVoltageSettingTextBox.IsEnabled = enable;
        }

        private async void LoadCon_Start_Button_Click(object sender, RoutedEventArgs e)
        {
            // Held for the whole start sequence; every path below, including the early return,
            // releases it once.
            await LoadConSemaphore.WaitAsync();

            UI_WorkAround_Start_Button_IsEnabled(false, LoadCon_Start_Button);
            // Tab 0 is constant current, tab 1 constant power and tab 2 the ramp test; any other
            // index skips straight to the release.
            if (LoadConModeTab.SelectedIndex == 0 || LoadConModeTab.SelectedIndex == 1 || LoadConModeTab.SelectedIndex == 2)
            {
                try
                {
                    if (LoadConModeTab.SelectedIndex == 1 || LoadConModeTab.SelectedIndex == 0)
                    {
                        // Both the mode and its setting come from the same selected tab index.
                        uint mode = LoadConModeTab.SelectedIndex == 0 ? (uint)TorvevanProtocolLoadCon.LoadMode.ConstantCurrent : (uint)TorvevanProtocolLoadCon.LoadMode.ConstantPower;
                        var value = LoadConModeTab.SelectedIndex == 0 ? SaveFloatAsUInt32((float)ConstantCurrentSettingSlider.Value / 1000f) : SaveFloatAsUInt32((float)ConstantPowerSettingSlider.Value / 1000f);
                        var ret = await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_OPEN, new uint[] { });
                        // Each step checks that the reply header reports DONE; otherwise it throws
                        // with the reply type, and later steps are not sent.
                        if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(ret), TorvevanProtocol.RequestReply.DONE))
                        {
                            throw new Exception("Error while opening LoadCon: " + TorvevanProtocol.GetPacketRequestReplyType(TorvevanProtocol.GetPacketHeader(ret)).ToString());
                        }
                        ret = await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_SETUP, new uint[] { mode, value, SaveFloatAsUInt32((float)ProtectionVoltageSettingSlider.Value / 1000f) });
                        if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(ret), TorvevanProtocol.RequestReply.DONE))
                        {
                            throw new Exception("Error while setting up LoadCon: " + TorvevanProtocol.GetPacketRequestReplyType(TorvevanProtocol.GetPacketHeader(ret)).ToString());
                        }
                        ret = await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_TURNON, new uint[] { });
                        if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(ret), TorvevanProtocol.RequestReply.DONE))
                        {
                            throw new Exception("Error while turning on LoadCon: " + TorvevanProtocol.GetPacketRequestReplyType(TorvevanProtocol.GetPacketHeader(ret)).ToString());
                        }
                        // The mode is set only after all three commands succeed, which is what
                        // makes the tab lock and the tick start sending.
                        LoadCon_ModeNow = (TorvevanProtocolLoadCon.LoadMode)mode;
                        // The timer is created once and then reused across runs; the tick handler
                        // does nothing while the mode is None.
                        if (LoadConChangeTimer == null)
                        {
                            LoadConChangeTimer = new DispatcherTimer();
                            LoadConChangeTimer.Tick += new EventHandler(LoadConChangeTimer_Value_Change_Refresher);
                            // 100 ms between the end of one tick and the next.
                            LoadConChangeTimer.Interval = new TimeSpan(0, 0, 0, 0,100);
                            LoadConChangeTimer.Start();
                        }
                        UI_WorkAround_Stop_Button_IsEnabled(true, LoadCon_Stop_Button);
                    }
                    else if(LoadConModeTab.SelectedIndex == 2)
                    {
                        // The ramp lasts (end − start) / slope seconds, so anything under one
                        // second is rejected; e.g. start 1000, end 3000 and slope 2500 gives 0.8
                        // and is refused.
                        if((EndCurrentSettingSlider.Value - StartCurrentSettingSlider.Value) / LoadCon_RampupSlopeSlider.Value < 1.0)
                        {
                            ShowMessageBox(MainPageText.Error_Title_Text, MainPageText.RampUpModeParamError);
                            UI_WorkAround_Start_Button_IsEnabled(true, LoadCon_Start_Button);
                            // This early return skips the release at the end of the method, so it
                            // releases here.
                            LoadConSemaphore.Release();
                            return;
                        }
                        Enable_RampUpAdjust_Controls(false);
                        // The mode is set before the device commands; if any of them throws, the
                        // catch sets it back to None and re-enables the controls.
                        LoadCon_ModeNow = TorvevanProtocolLoadCon.LoadMode.StepUp;
                        var ret = await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_OPEN, new uint[] { });
                        if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(ret), TorvevanProtocol.RequestReply.DONE))
                        {
                            throw new Exception("Error while opening LoadCon: " + TorvevanProtocol.GetPacketRequestReplyType(TorvevanProtocol.GetPacketHeader(ret)).ToString());
                        }
                        // The device starts at the ramp's start value in constant-current mode;
                        // the tick then raises it.
                        ret = await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_SETUP, new uint[] { (uint)TorvevanProtocolLoadCon.LoadMode.ConstantCurrent, SaveFloatAsUInt32((float)StartCurrentSettingSlider.Value / 1000f), SaveFloatAsUInt32((float)ProtectionVoltageSettingSlider.Value / 1000f) });
                        if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(ret), TorvevanProtocol.RequestReply.DONE))
                        {
                            throw new Exception("Error while setting up LoadCon: " + TorvevanProtocol.GetPacketRequestReplyType(TorvevanProtocol.GetPacketHeader(ret)).ToString());
                        }
                        ret = await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_TURNON, new uint[] { });
                        if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(ret), TorvevanProtocol.RequestReply.DONE))
                        {
                            throw new Exception("Error while turning on LoadCon: " + TorvevanProtocol.GetPacketRequestReplyType(TorvevanProtocol.GetPacketHeader(ret)).ToString());
                        }
                        // Clears any latch left over from an earlier run before the first tick can
                        // read it.
                        RampUpMode_Protected = false;
                        if (LoadConChangeTimer == null)
                        {
                            LoadConChangeTimer = new DispatcherTimer();
                            LoadConChangeTimer.Tick += new EventHandler(LoadConChangeTimer_Value_Change_Refresher);
                            LoadConChangeTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                            LoadConChangeTimer.Start();
                        }
                        UI_WorkAround_Stop_Button_IsEnabled(true, LoadCon_Stop_Button);
                        // Started after turn-on, so the ramp's time base begins once the load is
                        // on. Because the semaphore is still held, a waiting tick cannot read the
                        // stopwatch before it exists.
                        RampUpMode_Stopwatch = new Stopwatch();
                        RampUpMode_Stopwatch.Start();
                    }
                }
                catch (Exception re)
                {
                    Logger.Error(re.ToString());
                    ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
                    // Any failure puts the mode back to None and re-enables start and the ramp
                    // inputs, so the page can start again.
                    LoadCon_ModeNow = TorvevanProtocolLoadCon.LoadMode.None;
                    UI_WorkAround_Start_Button_IsEnabled(true, LoadCon_Start_Button);
                    Enable_RampUpAdjust_Controls(true);
                }
            }
            LoadConSemaphore.Release();
        }

        /// <summary>
        /// Holds the latest core and user temperatures in Celsius, as LoadConReportHandler stores
        /// them, together with data packages that receive the same values.
        /// </summary>
        struct LoadConStatus_Local_t
        {
            public float T_Core, T_User;
            public DataPackage_t DP_TCore, DP_TUser;
        }
        #endregion
    }
}
