/*
 * Drives the electronic load ("LoadCon") and the online recording workflow of the main page.
 * Load_LoadCon_Info queries the load over the shared protocol stack and scales the setting sliders
 * to its limits. LoadCon_Stop turns the load off, with a semaphore keeping commands from
 * overlapping. OnlineRecordStatus holds the recording state that the start, pause and stop
 * handlers change and that OR_Button_Status_Machine reads to enable or disable buttons. Samples
 * land in USB_Meter_Packet_List, AuxiliaryData_List and Sensor_Data, which are indexed by the same
 * sample number. The export and save handlers read those lists back out to CSV, an image, or a
 * record file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

using System.Windows.Threading;

using TorvevanLib;

using System.Diagnostics;

using System.IO;

using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Wpf;
using OxyPlot.Axes;

using LibUsbDotNet.Info;
using NLog;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace MinoNia
{
    /// <summary>
    /// MainPage.xaml 的交互逻辑
    /// </summary>
    public partial class MainPage : Page
    {
        /// <summary>
        /// Builds a fresh LoadCon protocol wrapper over the existing protocolStack, then reads the
        /// load's status and limits. When the load is Ready it starts periodic status polling and
        /// sizes every setting slider to the reported range. The version check gates everything, so
        /// older firmware leaves the LoadCon controls untouched and InitLoadConReport is not
        /// called.
        /// </summary>
        private async Task Load_LoadCon_Info()
        {
            torvevanLoadCon = new TorvevanProtocolLoadCon(protocolStack);

            // Only devices whose friendly protocol version is at least 10001 are queried; below
            // that no LoadCon command is sent at all.
            if (deviceInfo.ToFriendlyVersion(deviceInfo.ProtocolVersion) >= 10001U)
            {
                loadConInfo = await torvevanLoadCon.GetLoadConInfo();
                // The raw uint status is cast to the library enum so the label shows the enum
                // member name rather than a number.
                LoadCon_Status_Label.Content = String.Format(MinoNia.Resources.MainPageText.LoadCon_Status_Label_, ((TorvevanLib.TorvevanProtocolLoadCon.LoadConStatus)loadConInfo.LoadConStatus).ToString());

                // The refresh timer, range labels, slider limits and the start button are set up
                // only for a Ready load; any other status leaves just the status label updated.
                if (loadConInfo.LoadConStatus == (uint)TorvevanProtocolLoadCon.LoadConStatus.Ready)
                {
                    // A DispatcherTimer ticks on the UI thread, so loadConStatusRefresher may
                    // touch controls directly; at 100 ms it fires about ten times per second until
                    // stopped.
                    loadConStatusTimer = new DispatcherTimer();
                    loadConStatusTimer.Tick += new EventHandler(loadConStatusRefresher);
                    loadConStatusTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                    loadConStatusTimer.Start();
                    // Ranges use two decimals for volts and amps and one for watts; for example
                    // limits 0.5 and 20 give "0.50V ~ 20.00V".
                    LoadCon_VoltageRange_Label.Content = String.Format("{0:0.00}V ~ {1:0.00}V", loadConInfo.VoltageMin, loadConInfo.VoltageMax);
                    LoadCon_CurrentRange_Label.Content = String.Format("{0:0.00}A ~ {1:0.00}A", loadConInfo.CurrentMin, loadConInfo.CurrentMax);
                    LoadCon_PowerRange_Label.Content = String.Format("{0:0.0}W ~ {1:0.0}W", loadConInfo.WattageMin, loadConInfo.WattageMax);

                    // Sliders work in thousandths of the displayed unit, so a 5.00 A maximum
                    // becomes a slider maximum of 5000; the start, end and protection sliders
                    // below use the same scaling.
                    ConstantCurrentSettingSlider.Minimum = loadConInfo.CurrentMin * 1000U;
                    ConstantCurrentSettingSlider.Maximum = loadConInfo.CurrentMax * 1000U;

                    ConstantPowerSettingSlider.Minimum = loadConInfo.WattageMin * 1000U;
                    ConstantPowerSettingSlider.Maximum = loadConInfo.WattageMax * 1000U;

                    // The ramp-up slope range is fixed at 100 to 1000 and does not depend on the
                    // load's reported limits.
                    LoadCon_RampupSlopeSlider.Minimum = 100;
                    LoadCon_RampupSlopeSlider.Maximum = 1000;

                    StartCurrentSettingSlider.Minimum = loadConInfo.CurrentMin * 1000U;
                    StartCurrentSettingSlider.Maximum = loadConInfo.CurrentMax * 1000U;

                    EndCurrentSettingSlider.Minimum = loadConInfo.CurrentMin * 1000U;
                    EndCurrentSettingSlider.Maximum = loadConInfo.CurrentMax * 1000U;

                    ProtectionVoltageSettingSlider.Minimum = loadConInfo.VoltageMin * 1000U;
                    ProtectionVoltageSettingSlider.Maximum = loadConInfo.VoltageMax * 1000U;

                    // Start is enabled only after every slider limit is set, so a start cannot
                    // read a slider still holding default limits.
                    UI_WorkAround_Start_Button_IsEnabled(true, LoadCon_Start_Button);
                }

                // Awaited whenever the version check passed, whether or not the load reported
                // Ready.
                await InitLoadConReport();
            }
        }


        /// <summary>
        /// Sends TURNOFF and then CLOSE, and requires a DONE reply to each. Any other reply throws
        /// with the reply type in the message, which skips every state reset below; the mode, start
        /// button and ramp-up controls stay as they were, and the caller is left to re-enable the
        /// stop button.
        /// </summary>
        private async Task LoadCon_Stop()
        {
            // Disabling stop first keeps a second click from issuing another stop while the
            // replies are awaited.
            UI_WorkAround_Stop_Button_IsEnabled(false, LoadCon_Stop_Button);
            byte[] reply;
            // The load is turned off before it is closed; CLOSE is not sent if TURNOFF fails.
            reply = await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_TURNOFF);
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply), TorvevanProtocol.RequestReply.DONE))
                throw new Exception("Error while turning off LoadCon: " + TorvevanProtocol.GetPacketRequestReplyType(TorvevanProtocol.GetPacketHeader(reply)).ToString());

            reply = await torvevanLoadCon.LoadConCommand(TorvevanProtocolLoadCon.LoadConCommandType.LOADCON_CMD_CLOSE);
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply), TorvevanProtocol.RequestReply.DONE))
                throw new Exception("Error while closing LoadCon: " + TorvevanProtocol.GetPacketRequestReplyType(TorvevanProtocol.GetPacketHeader(reply)).ToString());

            // Resetting the mode to None after both commands succeed marks that no load mode is
            // active.
            LoadCon_ModeNow = TorvevanProtocolLoadCon.LoadMode.None;

            UI_WorkAround_Start_Button_IsEnabled(true, LoadCon_Start_Button);

            Enable_RampUpAdjust_Controls(true);

            // The stopwatch exists only while a ramp-up run was timed; stopping and nulling it
            // ensures the next ramp-up starts a new one.
            if (RampUpMode_Stopwatch != null)
            {
                RampUpMode_Stopwatch.Stop();
                RampUpMode_Stopwatch = null;
            }
        }


        /// <summary>
        /// The semaphore keeps LoadCon commands from overlapping. It is released whether the stop
        /// succeeds or fails.
        /// </summary>
        private async void LoadCon_Stop_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Waiting inside the try means the finally always pairs this wait with one
                // Release.
                await LoadConSemaphore.WaitAsync();
                await LoadCon_Stop();
            }
            catch (Exception exc)
            {
                // The full exception text, stack included, goes both to the log and to the dialog.
                Logger.Error(exc.ToString());
                ShowMessageBox(MinoNia.Resources.MainPageText.Error_Title_Text, exc.ToString());
                // Re-enabling stop lets the user retry, since LoadCon_Stop disabled it before
                // failing.
                UI_WorkAround_Stop_Button_IsEnabled(true, LoadCon_Stop_Button);
            }
            finally
            {
                LoadConSemaphore.Release();
            }
        }

        #region Online Record Related

        /// <summary>
        /// Rebuilds the four basic record items in a fixed order: VBUS, IBUS, D+, D-.
        /// SaveRecordButton_Click reads them back by position 0 to 3, so changing this order
        /// changes which value is saved under which name.
        /// </summary>
        private void InitializeRecordItemTab() 
        {
            // Clearing first keeps repeated calls from appending a second set of items.
            OnlineRecordItemDataBind.Clear();
            OnlineRecordItemDataBind_t ORID_Ibus, ORID_VBUS, ORID_DP, ORID_DM;
            ORID_VBUS = new OnlineRecordItemDataBind_t(this);
            // Each item gets its own fully opaque plot color: yellow for VBUS, cyan for IBUS,
            // light red for D+ and green for D-.
            ORID_VBUS.SelectedColor = Color.FromArgb(255, 255, 255, 0);
            ORID_VBUS.ItemName = "VBUS";
            ORID_VBUS.ItemUnit = "V";
            ORID_VBUS.displayEnabled = true;
            ORID_VBUS.ShowMaxMin = true;
            ORID_VBUS.toGround = true;
            // OxyPlot tracker format: {0} is the series title, {1} the X axis title, {2} the X
            // value in ms and {4} the Y value with five decimals followed by the unit.
            ORID_VBUS.TrackerFormatter = "{1}:{2}ms\n{0}:{4:0.00000}V";
            OnlineRecordItemDataBind.Add(ORID_VBUS);

            ORID_Ibus = new OnlineRecordItemDataBind_t(this);
            ORID_Ibus.SelectedColor = Color.FromArgb(255, 0, 255, 255);
            ORID_Ibus.ItemName = "IBUS";
            ORID_Ibus.ItemUnit = "A";
            ORID_Ibus.ShowMaxMin = true;
            ORID_Ibus.displayEnabled = true;
            ORID_Ibus.toGround = true;
            ORID_Ibus.TrackerFormatter = "{1}:{2}ms\n{0}:{4:0.00000}A";
            OnlineRecordItemDataBind.Add(ORID_Ibus);

            ORID_DP = new OnlineRecordItemDataBind_t(this);
            ORID_DP.SelectedColor = Color.FromArgb(255, 255, 127, 127);
            ORID_DP.ItemName = "D+";
            ORID_DP.ItemUnit = "V";
            // D+ and D- start hidden on the plot and have no max/min display; only VBUS and IBUS
            // are shown by default.
            ORID_DP.displayEnabled = false;
            ORID_DP.toGround = true;
            ORID_DP.TrackerFormatter = "{1}:{2}ms\n{0}:{4:0.00000}V";
            OnlineRecordItemDataBind.Add(ORID_DP);

            ORID_DM = new OnlineRecordItemDataBind_t(this);
            ORID_DM.SelectedColor = Color.FromArgb(255, 0, 255, 0);
            ORID_DM.ItemName = "D-";
            ORID_DM.ItemUnit = "V";
            ORID_DM.displayEnabled = false;
            ORID_DM.toGround = true;
            ORID_DM.TrackerFormatter = "{1}:{2}ms\n{0}:{4:0.00000}V";
            OnlineRecordItemDataBind.Add(ORID_DM);
        }

        /// <summary>
        /// Opening a record is handled entirely by the main window's file-open menu handler.
        /// </summary>
        private void OpenRecordButton_Click(object sender, RoutedEventArgs e)
        {
            mainWindow.OpenFileMenuStrip_Click(sender, e);
        }

        /// <summary>
        /// Exports the current samples as CSV, or renders the plot to an image, depending on the
        /// extension the user picks. Cancelling the dialog or choosing another extension re-enables
        /// the button and returns without writing anything.
        /// </summary>
        private void ExportRecordButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the dialog and export run so a second export cannot
            // start.
            ExportRecordButton.IsEnabled = false;
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.DefaultExt = ".csv";
            saveFileDialog.Filter = "CSV file (*.csv) |*.csv |BMP Image (.bmp)|*.bmp";
            if(saveFileDialog.ShowDialog()!=true)
            {
                ExportRecordButton.IsEnabled = true;
                return;
            }
            // The extension is lower-cased and trimmed before comparison, so ".CSV" picks the CSV
            // path too.
            string extension = System.IO.Path.GetExtension(saveFileDialog.FileName);
            if(extension.ToLower().Trim().Equals(".csv"))
            {
                FileStream fileStream;
                StreamWriter streamWriter;
                // A failure to create the file reports it and restores the button; no partial file
                // handles are kept.
                try
                {
                    fileStream = File.Create(saveFileDialog.FileName);
                    streamWriter = new StreamWriter(fileStream);
                }
                catch(Exception)
                {
                    ShowMessageBox("Error", "Error while creating export file.");
                    ExportRecordButton.IsEnabled = true;
                    return;
                }
                // The header starts with the time column, then "Name(Unit)" for each enabled item
                // across every group in All_ORID, in the same order the rows write values. Every
                // field, the last included, ends with a comma.
                streamWriter.Write("Time(s),");
                foreach (var t in All_ORID)
                {
                    foreach (var item in t)
                    {
                        if (item.RecordEnabled)
                            streamWriter.Write(String.Format("{0}({1}),", item.ItemName, item.ItemUnit));
                    }
                }
                streamWriter.Write("\r\n");
                // One row per meter packet; AuxiliaryData_List and Sensor_Data are read at the
                // same index i, so all three lists must hold one entry per sample.
                for (int i = 0; i < USB_Meter_Packet_List.Count; i++)
                {
                    // PacketTime is divided by 1,000,000 to give seconds, e.g. 2,500,000 becomes
                    // "2.500".
                    streamWriter.Write(String.Format("{0:0.000},", USB_Meter_Packet_List[i].PacketTime / 1000000.0));
                    // Items are walked in the same order as the header so each value falls under
                    // its column.
                    foreach (var tt in All_ORID)
                    {
                        foreach (var item in tt)
                        {
                            if (item.RecordEnabled)
                            {
                                // The value is chosen by item name: VBUS, IBUS, D+ and D- come
                                // from the meter packet, while PBUS, Energy and Capacity come from
                                // the auxiliary data computed per sample.
                                if (item.ItemName.Equals("VBUS"))
                                    streamWriter.Write(String.Format("{0:0.00000},", (double)(USB_Meter_Packet_List[i].Voltage)));
                                if (item.ItemName.Equals("IBUS"))
                                    streamWriter.Write(String.Format("{0:0.00000},", (double)(USB_Meter_Packet_List[i].Current)));
                                if (item.ItemName.Equals("PBUS"))
                                    streamWriter.Write(String.Format("{0:0.00000},", (double)(AuxiliaryData_List[i].Power)));
                                if (item.ItemName.Equals("D+"))
                                    streamWriter.Write(String.Format("{0:0.00000},", (double)(USB_Meter_Packet_List[i].VoltageDP)));
                                if (item.ItemName.Equals("D-"))
                                    streamWriter.Write(String.Format("{0:0.00000},", (double)(USB_Meter_Packet_List[i].VoltageDM)));
                                if (item.ItemName.Equals("Energy"))
                                    streamWriter.Write(String.Format("{0:0.00000},", (double)(AuxiliaryData_List[i].ThisPointEnergy)));
                                if (item.ItemName.Equals("Capacity"))
                                    streamWriter.Write(String.Format("{0:0.00000},", (double)(AuxiliaryData_List[i].ThisPointCapacity)));
                            }
                            // Sensor items take their value from Sensor_Data, using the item's
                            // position within its own group as the column in that sample's sensor
                            // row.
                            if(OnlineRecordSensorItemDataBind.Contains(item))
                            {
                                if (item.RecordEnabled)
                                {
                                    streamWriter.Write(String.Format("{0:0.00000},",
                                        Sensor_Data[i][tt.IndexOf(item)].value));
                                }
                            }
                        }
                    }
                    streamWriter.Write("\r\n");
                }
                // The writer is closed before the stream so buffered text is flushed into the
                // file.
                streamWriter.Close();
                fileStream.Close();
            }
            else if(extension.ToLower().Trim().Equals(".bmp"))
            {
                // The parameter window sets ExportParam_OK and Export_Width/Export_Height on this
                // page; resetting the flag first means closing the window without confirming
                // exports nothing.
                ExportParam_OK = false;
                ExportBmpParamWindow exportBmpParamWindow = new ExportBmpParamWindow(this);
                exportBmpParamWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                exportBmpParamWindow.ShowDialog();
                if (ExportParam_OK)
                {
                    // The plot model is rendered with OxyPlot's PngExporter at the chosen size
                    // over a fixed background color and written to the selected file name.
                    PngExporter pngExporter = new PngExporter(){
                        Width = (int)Export_Width,
                        Height = (int)Export_Height,
                        Background = OxyColor.FromUInt32(0xFF202020) };
                    pngExporter.ExportToFile(plotViewModel.SimplePlotModel, saveFileDialog.FileName);
                }
            }
            else
            {
                ExportRecordButton.IsEnabled = true;
                return;
            }

        }

        /// <summary>
        /// Clears the stored maximum and minimum of every item in every group, so a new record
        /// starts its extremes from scratch.
        /// </summary>
        private void ClearRecordMaxMin()
        {
            foreach (var t in All_ORID)
            {
                foreach (var rec in t)
                {
                    rec.maxMinStorage.Clear();
                }
            }
        }

        /// <summary>
        /// Resets everything for a new recording: status back to not issued with auto start/stop
        /// off, stored data summaries and extremes cleared, and every basic and sensor item set to
        /// record and unlocked for editing. Export, open and save stay disabled until the next stop
        /// re-enables them.
        /// </summary>
        private void NewRecordCreateButton_Click(object sender, RoutedEventArgs e)
        {
            NewRecordCreateButton.IsEnabled = false;
            // Both statuses must be set before the auto start/stop machine and the button machine
            // run, since both read them.
            OnlineRecordStatus.OnlineRecordAutoStartStopStatus = OnlineRecordAutoStartStopStatus_t.NOT_ENABLED;
            OnlineRecordStatus.OnlineRecordPrimeStatus = OnlineRecordPrimeStatus_t.NOT_ISSUED;
            OnlineRecordAutoStartStop_Status_Machine();
            ExportRecordButton.IsEnabled = false;
            OpenRecordButton.IsEnabled = false;
            SaveRecordButton.IsEnabled = false;
            // With NOT_ISSUED this leaves only the record start button enabled.
            OR_Button_Status_Machine();
            SummaryDataClear();
            ClearRecordMaxMin();
            // Start locks these flags again, so the user can change which items are recorded only
            // between new-record and start.
            foreach(var t in OnlineRecordItemDataBind)
            {
                t.RecordEnabled = true;
                t.IsRecordEnabledChangeable = true;
            }
            foreach (var t in OnlineRecordSensorItemDataBind)
            {
                t.RecordEnabled = true;
                t.IsRecordEnabledChangeable = true;
            }
        }

        /// <summary>
        /// Maps the recording status to the pause, stop and start buttons. NOT_ISSUED enables only
        /// start; RUNNING enables pause and stop; PAUSED enables stop and start. The first block
        /// disables all three and is the final result only when no later branch matches, such as
        /// STOPPED.
        /// </summary>
        private void OR_Button_Status_Machine()
        {
            // For NOT_ISSUED, RUNNING and PAUSED the branches below overwrite what this block
            // sets, whatever the auto start/stop status.
            if(OnlineRecordStatus.OnlineRecordAutoStartStopStatus==OnlineRecordAutoStartStopStatus_t.NOT_ENABLED
                || OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.STOPPED)
            {
                UI_WorkAround_Pause_Button_IsEnabled(false, OR_Pause_Button);
                UI_WorkAround_Stop_Button_IsEnabled(false, OR_Stop_Button);
                UI_WorkAround_Start_Button_IsEnabled(false, OR_Start_Button);
            }
            if(OnlineRecordStatus.OnlineRecordPrimeStatus==OnlineRecordPrimeStatus_t.NOT_ISSUED)
            {
                UI_WorkAround_Pause_Button_IsEnabled(false, OR_Pause_Button);
                UI_WorkAround_Stop_Button_IsEnabled(false, OR_Stop_Button);
                UI_WorkAround_Start_Button_IsEnabled(true, OR_Start_Button);
            }
            else if(OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.RUNNING)
            {
                UI_WorkAround_Pause_Button_IsEnabled(true, OR_Pause_Button);
                UI_WorkAround_Stop_Button_IsEnabled(true, OR_Stop_Button);
                UI_WorkAround_Start_Button_IsEnabled(false, OR_Start_Button);
            }
            else if(OnlineRecordStatus.OnlineRecordPrimeStatus==OnlineRecordPrimeStatus_t.PAUSED)
            {
                UI_WorkAround_Pause_Button_IsEnabled(false, OR_Pause_Button);
                UI_WorkAround_Stop_Button_IsEnabled(true, OR_Stop_Button);
                UI_WorkAround_Start_Button_IsEnabled(true, OR_Start_Button);
            }
        }

        /// <summary>
        /// Starts a new recording or resumes a paused one. Nothing happens unless the parameters
        /// from the UI load; the buttons are refreshed on every path.
        /// </summary>
        private async void OR_Start_Button_Click(object sender, RoutedEventArgs e)
        {

            // NOT_ISSUED, STOPPED and PAUSED are the only states from which start is accepted;
            // RUNNING reaches the error message.
            if ((OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.NOT_ISSUED
                || OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.STOPPED)
                || OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.PAUSED)
            {
                if(Load_OnlineRecordParam_From_UI())
                {
                    // Resume only restarts the device's record timer; the collected samples and
                    // the sample-rate setting are kept.
                    if (OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.PAUSED)
                    {
                        // The status moves to RUNNING only when the device confirms the resume; on
                        // failure it stays PAUSED and a message is shown.
                        bool resumeSuccess = await TorvevanLib.TorvevanProtocolRecordTimer.RecordTimerCommand(
                            protocolStack, TorvevanProtocol.Request.RESUME_RECORD_TIMER);
                        if (resumeSuccess)
                        {
                            OnlineRecordStatus.OnlineRecordPrimeStatus = OnlineRecordPrimeStatus_t.RUNNING;
                        }
                        else
                        {
                            MessageBox.Show("恢复记录失败:恢复定时器失败");
                        }
                    }
                    else
                    {
                        // After a short pause all three sample lists and the plot are emptied
                        // before a fresh run, which keeps them aligned from index 0.
                        await Task.Delay(50);
                        USB_Meter_Packet_List.Clear();
                        AuxiliaryData_List.Clear();
                        Sensor_Data.Clear();
                        plotViewModel.CleanData();

                        // The plot is put into its changing context before new data arrives;
                        // stopping switches it back.
                        plotViewModel.Set_Changing_Context();

                        // The same sample interval goes to the plot and to the meter's data
                        // report, so plotted spacing matches the reported rate;
                        // MeterDataReportHandler then receives each report.
                        plotViewModel.SetSampleRateMs((ushort)OnlineRecordParam.SampleSpeedDelay_ms);
                        await torvevanMeter.MeterDataReport_Setup((uint)OnlineRecordParam.SampleSpeedDelay_ms, MeterDataReportHandler, true);

                        OnlineRecordStatus.OnlineRecordPrimeStatus = OnlineRecordPrimeStatus_t.RUNNING;
                        // Recording starts RUNNING but waits for the auto-start condition, with
                        // record data masked until then.
                        OnlineRecordStatus.OnlineRecordAutoStartStopStatus = OnlineRecordAutoStartStopStatus_t.WAIT_FOR_START_CONDITION;
                        OnlineRecordStatus.OnlineRecordAutoStartStop_MaskRecord = true;

                        // Locking these flags keeps the set of recorded items fixed while samples
                        // are collected, so every sample holds the same columns.
                        foreach (var orid in OnlineRecordItemDataBind)
                        {
                            orid.IsRecordEnabledChangeable = false;
                        }
                        foreach (var orid in OnlineRecordSensorItemDataBind)
                        {
                            orid.IsRecordEnabledChangeable = false;
                        }

                        // Saving is disabled during a run and re-enabled only by a successful
                        // stop.
                        SaveRecordButton.IsEnabled = false;
                    }
                }
            }
            else
            {
                MessageBox.Show("Invalid operation(Internal logic error)");
            }
            // Runs for every path, including a failed resume or a rejected start.
            OR_Button_Status_Machine();
        }

        /// <summary>
        /// Pauses only a RUNNING record, and only once the device confirms the timer pause;
        /// otherwise the status is unchanged and a message is shown.
        /// </summary>
        private async void OR_Pause_Button_Click(object sender, RoutedEventArgs e)
        {
            if (OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.RUNNING)
            {
                bool pauseSuccess = await TorvevanLib.TorvevanProtocolRecordTimer.RecordTimerCommand(
                    protocolStack, TorvevanProtocol.Request.PAUSE_RECORD_TIMER);
                if (pauseSuccess)
                {
                    OnlineRecordStatus.OnlineRecordPrimeStatus = OnlineRecordPrimeStatus_t.PAUSED;
                }
                else
                {
                    MessageBox.Show("暂停记录失败:暂停定时器失败");
                }
            }
            else
            {
                MessageBox.Show("Invalid operation(Internal logic error)");
            }
            OR_Button_Status_Machine();
        }

        /// <summary>
        /// Read-only view of the prime recording status for code outside this page.
        /// </summary>
        public OnlineRecordPrimeStatus_t OnlineRecordPrimeStatus
        {
            get { return OnlineRecordStatus.OnlineRecordPrimeStatus; }
        }


        /// <summary>
        /// Stops a running or paused record by resetting and holding the device's record timer.
        /// OR_Stopping is true while the command is in flight. On success the status becomes
        /// STOPPED and the new, export, open and save buttons are enabled; on failure the status is
        /// kept. Returns true on every path that completes.
        /// </summary>
        async Task<bool> OR_GenerateStop()
        {
            if (OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.RUNNING ||
                OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.PAUSED)
            {

                // Set before the await and cleared after it whether or not the command succeeded.
                OR_Stopping = true;
                bool resetAndHoldStatus = await TorvevanLib.TorvevanProtocolRecordTimer.RecordTimerCommand(
                    protocolStack, TorvevanProtocol.Request.RESET_AND_HOLD_RECORD_TIMER);
                if (resetAndHoldStatus)
                {

                    // Returns the plot to its non-changing context once the timer is held.
                    plotViewModel.Set_Not_Changing_Context();


                    OnlineRecordStatus.OnlineRecordPrimeStatus = OnlineRecordPrimeStatus_t.STOPPED;
                    NewRecordCreateButton.IsEnabled = true;
                    ExportRecordButton.IsEnabled = true;
                    OpenRecordButton.IsEnabled = true;
                    SaveRecordButton.IsEnabled = true;
                }
                else
                {
                    MessageBox.Show("停止记录失败:复位并停止定时器失败");
                }
                OR_Stopping = false;
            }
            else
            {
                ShowMessageBox(MinoNia.Resources.MainPageText.Error_Title_Text, "Invalid operation(Internal logic error)");
            }
            // Buttons are refreshed after either outcome; with STOPPED the first block of the
            // state machine disables all three record buttons.
            OR_Button_Status_Machine();
            return true;
        }



        /// <summary>
        /// The auto start/stop status is set to MANUAL_STOP after the stop attempt, even when the
        /// device rejected it.
        /// </summary>
        private async void OR_Stop_Button_Click(object sender, RoutedEventArgs e)
        {
            await OR_GenerateStop();

            OnlineRecordStatus.OnlineRecordAutoStartStopStatus = OnlineRecordAutoStartStopStatus_t.MANUAL_STOP;
        }

        /// <summary>
        /// Fills the fast lookup indexes by item name. A missing name makes the dictionary throw,
        /// which sets that index to -1. Auxiliary indexes follow the basic ones, so their positions
        /// are offset by the basic count; for example with 4 basic items and Capacity at auxiliary
        /// index 1, Capacity gets 5.
        /// </summary>
        private void EvaluateCommonIndex()
        {
            try
            {
                FastRecordItemIndex.Voltage = OnlineRecordItemDataBind_IndexDict["VBUS"];
            }
            catch (Exception)
            { FastRecordItemIndex.Voltage = -1; }
            try
            {
                FastRecordItemIndex.Current = OnlineRecordItemDataBind_IndexDict["IBUS"];
            }
            catch (Exception)
            { FastRecordItemIndex.Current = -1; }
            try
            {
                FastRecordItemIndex.DP = OnlineRecordItemDataBind_IndexDict["D+"];
            }
            catch (Exception)
            { FastRecordItemIndex.DP = -1; }
            try
            {
                FastRecordItemIndex.DM = OnlineRecordItemDataBind_IndexDict["D-"];
            }
            catch (Exception)
            { FastRecordItemIndex.DM = -1; }
            try
            {
                FastRecordItemIndex.Capacity = OnlineRecordAuxItemDataBind_IndexDict["Capacity"] + OnlineRecordItemDataBind_IndexDict.Count;
            }
            catch (Exception)
            { FastRecordItemIndex.Capacity = -1; }
            try
            {
                FastRecordItemIndex.Energy = OnlineRecordAuxItemDataBind_IndexDict["Energy"] + OnlineRecordItemDataBind_IndexDict.Count;
            }
            catch (Exception)
            { FastRecordItemIndex.Energy = -1; }
            try
            {
                FastRecordItemIndex.Power = OnlineRecordAuxItemDataBind_IndexDict["PBUS"] + OnlineRecordItemDataBind_IndexDict.Count;
            }
            catch (Exception)
            { FastRecordItemIndex.Power = -1; }
        }

        /// <summary>
        /// Writes the collected samples to a record file. The time descriptor is always column 0,
        /// followed by VBUS, IBUS, D+ and D- when each is enabled and then each enabled sensor
        /// item; every row then writes the values in that same order.
        /// </summary>
        private void SaveRecordButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.FileName = DateTime.Now.ToString("yyyy-MM-dd HH mm ss.ffff") + " OnlineRecord";// Default file name
            saveFileDialog.DefaultExt = ".TorvevanRec"; // Default file extension
            saveFileDialog.Filter = "Torvevan Record (*.TorvevanRec) |*.TorvevanRec"; // Filter files by extension
            string RecordDirectory = SemiConstants.RecordDirectory;
            // The record folder is created first so the dialog can open inside it; an existing
            // folder is left as is.
            Directory.CreateDirectory(RecordDirectory);
            saveFileDialog.InitialDirectory = RecordDirectory;

            // Show save file dialog box
            bool? result = saveFileDialog.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                OnlineRecord onlineRecord = new OnlineRecord(this, OnlineRecord.OperationMode.Writer);
                onlineRecord.RecordStartTime = this.OnlineRecordStartTime;
                onlineRecord.RecordTitle = this.GraphTitle_TB.Text;
                List<OnlineRecord.RecordItemDescripter> items = new List<OnlineRecord.RecordItemDescripter>();
                List<byte[]> itemsName = new List<byte[]>();
                // th counts descriptors and gives each basic item its column; items not recorded
                // get -1.
                int th = 0;
                OnlineRecord.RecordItemDescripter timeDescripter = new OnlineRecord.RecordItemDescripter();
                timeDescripter.Reserved = 0;
                // Time is stored as 16-bit fixed point with a factor of 0.001 to the international
                // unit; the other items are stored as 32-bit floats with a factor of 1.0.
                timeDescripter.FactorToInternational = 0.001;
                timeDescripter.ItemDataType = (byte)OnlineRecord.DataType.TORVEVAN_ONLINE_RECORD_FIX_POINT_16BITS_DATATYPE_VALUE;
                timeDescripter.ItemType = (ushort)OnlineRecord.ItemType.TORVEVAN_ONLINE_RECORD_REF_TIME;
                byte[] nn_time_enc = System.Text.Encoding.ASCII.GetBytes("Time");
                timeDescripter.ItemStringLength = (ushort)(nn_time_enc.Length);
                items.Add(timeDescripter);
                itemsName.Add(nn_time_enc);
                OR_Time_Index = th; th++;
                // Positions 0 to 3 match the order set in InitializeRecordItemTab. For example
                // with only VBUS and D- enabled, Time is 0, Voltage 1 and DM 2, while Current and
                // DP are -1.
                if (OnlineRecordItemDataBind[0].RecordEnabled)
                {
                    OnlineRecord.RecordItemDescripter VoltageDescripter = new OnlineRecord.RecordItemDescripter();
                    VoltageDescripter.Reserved = 0;
                    VoltageDescripter.FactorToInternational = 1.0;
                    VoltageDescripter.ItemDataType = (byte)OnlineRecord.DataType.TORVEVAN_ONLINE_RECORD_FROATING32_DATATYPE_VALUE;
                    VoltageDescripter.ItemType = (ushort)OnlineRecord.ItemType.TORVEVAN_ONLINE_RECORD_INPUT_VOLTAGE;
                    byte[] nn_voltage_enc = System.Text.Encoding.ASCII.GetBytes("VBUS");
                    VoltageDescripter.ItemStringLength = (ushort)(nn_voltage_enc.Length);
                    items.Add(VoltageDescripter);
                    itemsName.Add(nn_voltage_enc);
                    OR_Voltage_Index = th; th++;
                }
                else { OR_Voltage_Index = -1; }
                if (OnlineRecordItemDataBind[1].RecordEnabled)
                {
                    OnlineRecord.RecordItemDescripter CurrentDescripter = new OnlineRecord.RecordItemDescripter();
                    CurrentDescripter.Reserved = 0;
                    CurrentDescripter.FactorToInternational = 1.0;
                    CurrentDescripter.ItemDataType = (byte)OnlineRecord.DataType.TORVEVAN_ONLINE_RECORD_FROATING32_DATATYPE_VALUE;
                    CurrentDescripter.ItemType = (ushort)OnlineRecord.ItemType.TORVEVAN_ONLINE_RECORD_INPUT_CURRENT;
                    byte[] nn_current_enc = System.Text.Encoding.ASCII.GetBytes("IBUS");
                    CurrentDescripter.ItemStringLength = (ushort)(nn_current_enc.Length);
                    items.Add(CurrentDescripter);
                    itemsName.Add(nn_current_enc);
                    OR_Current_Index = th; th++;
                }
                else { OR_Current_Index = -1; }
                if (OnlineRecordItemDataBind[2].RecordEnabled)
                {
                    OnlineRecord.RecordItemDescripter dpDescripter = new OnlineRecord.RecordItemDescripter();
                    dpDescripter.Reserved = 0;
                    dpDescripter.FactorToInternational = 1.0;
                    dpDescripter.ItemDataType = (byte)OnlineRecord.DataType.TORVEVAN_ONLINE_RECORD_FROATING32_DATATYPE_VALUE;
                    dpDescripter.ItemType = (ushort)OnlineRecord.ItemType.TORVEVAN_ONLINE_RECORD_INPUT_VOLTAGE;
                    byte[] nn_dp_enc = System.Text.Encoding.ASCII.GetBytes("D+");
                    dpDescripter.ItemStringLength = (ushort)(nn_dp_enc.Length);
                    items.Add(dpDescripter);
                    itemsName.Add(nn_dp_enc);
                    OR_DP_Index = th; th++;
                }
                else { OR_DP_Index = -1; }
                if (OnlineRecordItemDataBind[3].RecordEnabled)
                {
                    OnlineRecord.RecordItemDescripter dmDescripter = new OnlineRecord.RecordItemDescripter();
                    dmDescripter.Reserved = 0;
                    dmDescripter.FactorToInternational = 1.0;
                    dmDescripter.ItemDataType = (byte)OnlineRecord.DataType.TORVEVAN_ONLINE_RECORD_FROATING32_DATATYPE_VALUE;
                    dmDescripter.ItemType = (ushort)OnlineRecord.ItemType.TORVEVAN_ONLINE_RECORD_INPUT_VOLTAGE;
                    byte[] nn_dm_enc = System.Text.Encoding.ASCII.GetBytes("D-");
                    dmDescripter.ItemStringLength = (ushort)(nn_dm_enc.Length);
                    items.Add(dmDescripter);
                    itemsName.Add(nn_dm_enc);
                    OR_DM_Index = th; th++;
                }
                else { OR_DM_Index = -1; }
                // Sensors have no stored index; their column order is simply the order of enabled
                // sensor items, which the write loop repeats.
                foreach(var sensorData in OnlineRecordSensorItemDataBind)
                {
                    if (sensorData.RecordEnabled)
                    {
                        OnlineRecord.RecordItemDescripter customDescripter = new OnlineRecord.RecordItemDescripter();
                        customDescripter.Reserved = 0;
                        customDescripter.FactorToInternational = 1.0;
                        customDescripter.ItemDataType = (byte)OnlineRecord.DataType.TORVEVAN_ONLINE_RECORD_FROATING32_DATATYPE_VALUE;
                        customDescripter.ItemType = (ushort)sensorData.recordItemType;
                        byte[] nn_enc = System.Text.Encoding.ASCII.GetBytes(sensorData.ItemName);
                        customDescripter.ItemStringLength = (ushort)(nn_enc.Length);
                        items.Add(customDescripter);
                        itemsName.Add(nn_enc);
                        // th is still advanced so the descriptor count stays equal to the number
                        // of columns.
                        th++;
                    }
                }
                try
                {
                    onlineRecord.Create(items, itemsName, saveFileDialog.FileName, OnlineRecord.FastType.TORVEVAN_ONLINE_RECORD);
                    // values holds one sample's data columns without time, which is passed
                    // separately; value_index ends as the count of values filled for the row.
                    float[] values = new float[10];
                    int value_index = 0;
                    // Each basic value is appended only when its index is not -1, reproducing the
                    // descriptor order.
                    for (int i = 0; i < USB_Meter_Packet_List.Count; i++)
                    {
                        value_index = 0;
                        if (OR_Voltage_Index > -1)
                        {
                            values[value_index] = USB_Meter_Packet_List[i].Voltage;
                            value_index++;
                        }
                        if (OR_Current_Index > -1)
                        {
                            values[value_index] = USB_Meter_Packet_List[i].Current;
                            value_index++;
                        }
                        if (OR_DP_Index > -1)
                        {
                            values[value_index] = USB_Meter_Packet_List[i].VoltageDP;
                            value_index++;
                        }
                        if (OR_DM_Index > -1)
                        {
                            values[value_index] = USB_Meter_Packet_List[i].VoltageDM;
                            value_index++;
                        }
                        // SensorDescIndex counts every sensor item, enabled or not, so it matches
                        // the item's position in each Sensor_Data row while value_index advances
                        // only for recorded ones.
                        int SensorDescIndex = 0;
                        foreach(var sensorData in OnlineRecordSensorItemDataBind)
                        {
                            if (sensorData.RecordEnabled)
                            {
                                values[value_index] = (float)Sensor_Data[i][SensorDescIndex].value;
                                value_index++;
                            }
                            SensorDescIndex++;
                        }
                        // Each row carries the packet's time, the filled values and the number of
                        // them actually written.
                        onlineRecord.Write_TimeDependent_PureFloat_DataChunk(USB_Meter_Packet_List[i].PacketTime, values, 0xFFFF, value_index);
                    }
                }
                catch (Exception exc)
                {
                    ShowMessageBox(MinoNia.Resources.MainPageText.Error_Title_Text, exc.ToString());
                }
                finally
                {
                    // The record is closed in finally so the file is released after a write error
                    // as well.
                    onlineRecord.Close();
                }
            }
        }

        #endregion

        /// <summary>
        /// True for the four basic item names created in InitializeRecordItemTab; the match is
        /// exact and case-sensitive.
        /// </summary>
        private bool IsInBasicList(string item)
        {
            return item.Equals("VBUS") || item.Equals("IBUS") || item.Equals("D+") || item.Equals("D-");
        }
    }
}
