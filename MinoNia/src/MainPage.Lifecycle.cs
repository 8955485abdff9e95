using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NLog;
using TorvevanLib;
using MinoNia.Resources;

namespace MinoNia
{
    /// <summary>
    /// The page's core: its two constructors (a connected device, or a record file with no device),
    /// the device's start (what it is, its panes, its meter report and load controller), the live
    /// samples, and the close.
    /// </summary>
    public partial class MainPage : Page
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// What the device's registers say it is; read by ReadDeviceInfo.
        /// </summary>
        public DeviceInfo deviceInfo;

        /// <summary>
        /// Set while a firmware update runs; the load controller's status is not polled meanwhile.
        /// </summary>
        bool InUpdate;

        #region Load Controller State
        /// <summary>
        /// The mode the load runs in; None while it is off, which unlocks the mode tab.
        /// </summary>
        TorvevanProtocolLoadCon.LoadMode LoadCon_ModeNow = TorvevanProtocolLoadCon.LoadMode.None;
        /// <summary>
        /// Keeps the load controller's command sequences from overlapping.
        /// </summary>
        SemaphoreSlim LoadConSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// A setting slider moved since the last value sent.
        /// </summary>
        bool LoadCon_Value_Changed;
        ToolTip cannotChangeModeToolTip;
        /// <summary>
        /// A report showed the low voltage pause during the ramp up, which cuts the ramp off.
        /// </summary>
        bool RampUpMode_Protected;
        Stopwatch RampUpMode_Stopwatch;
        bool LoadConChangeTimer_Value_Change_Refresher_ReEntry;
        #endregion

        #region VBUS Ripple State
        /// <summary>
        /// The sample counts the count slider chooses from; its Maximum in MainPage.xaml is the
        /// last index.
        /// </summary>
        int[] VBUSSampleBufferSizeTab = new int[] { 1024, 2048, 4096, 8192, 16384 };
        int Buffer_SampleCount;
        /// <summary>
        /// The sample rate changed since the last capture.
        /// </summary>
        bool VBUSHighSpeedSampleRateChanged;
        /// <summary>
        /// True while a capture runs.
        /// </summary>
        bool VBUSRipple_Sample_Enable;
        #endregion

        /// <summary>
        /// The fast charge protocols the device offers, keyed by the names the protocol box shows.
        /// </summary>
        List<KeyValuePair<string, FastChargeProtocolInfo>> FastChargeProtocolList = new List<KeyValuePair<string, FastChargeProtocolInfo>>();

        /// <summary>
        /// A page for the device chosen in MainWindow's list; name is the device's name there, which
        /// also names its layout and log files.
        /// </summary>
        public MainPage(MainWindow mw, TorvevanDeviceScanHelper.TorvevanDevice device, string name)
        {
            mainWindow = mw;
            targetDevice = device;
            deviceName = name;
            pageLog = new PageLog(name);
            updateLog = new PageLog("Update-" + name);
            InitializeComponent();

            Create_basic_layoutAnc();
            Create_OSC_layoutAnc();
            Create_Lua_layoutAnc();
            Create_pd_listener_layoutAnc();
            // The saved layout is applied after every pane exists, and the fields are then pointed
            // at the panes it holds.
            Retrieve_LayoutInfo();
            FixLayoutAncReference();

            // Built here, on the UI thread, so its callbacks arrive on the UI thread too.
            protocolStack = new TorvevanProtocol(targetDevice, registerEventHandler);
            protocolStack.ReceiverMode = TorvevanProtocol.DataReceiver_Mode.RequestResponse;
            Init_FastChargeTrigger();
            ConnectDevice();
        }

        /// <summary>
        /// A page with no device, for a record or PD listener file that MainWindow opens into it
        /// through OpenRecordFile.
        /// </summary>
        public MainPage(MainWindow mw)
        {
            mainWindow = mw;
            MainPageMode = PageMode.OfflineRecord;
            deviceName = MainPageMode.ToString();
            InitializeComponent();

            Create_basic_layoutAnc();
            Create_pd_listener_layoutAnc();
            Retrieve_LayoutInfo();
            FixLayoutAncReference();

            // Only the record and the PD listener work without a device.
            NewRecordCreateButton.IsEnabled = false;
            PD_Listener_Start_Button.IsEnabled = false;
            foreach (var panel in new[] { vbusRipplePanel, LuaScriptPanel, moduleControlPanel, protocolStackPanel, FastChargeTriggerPanel, systemPanel })
            {
                panel.Hide(true);
            }
        }

        /// <summary>
        /// Reads what the device is and shows it. A model not in the table stops here; so does a
        /// device in its bootloader, which only the firmware update can take further. Otherwise the
        /// panes the model lacks go, the record timer is reset and held for the first record, and the
        /// services, the record items and the plot start.
        /// </summary>
        private async void ConnectDevice()
        {
            try
            {
                await ReadDeviceInfo();
                RefreshDeviceInfoLabels();
                if (Device.Property == null)
                {
                    ShowMessageBox(MainPageText.Error_Title_Text, MainPageText.UnrecognizedModel);
                    return;
                }
                RemoveUnsupportedPanels();
                VBUSHighSpeedSampleRateSlider.Maximum = Device.Property.VBUSSampleFreq.Length - 1;
                VBUSHighSpeed_Update();
                Check_FirmwareUpdate();
                if (deviceInfo.Mode != (uint)RunningMode.Application)
                {
                    ShowMessageBox(MainPageText.Hint_Title_Text, MainPageText.DeviceInBootloaderMode);
                    return;
                }

                await TorvevanProtocolRecordTimer.RecordTimerCommand(protocolStack, TorvevanProtocol.Request.RESET_AND_HOLD_RECORD_TIMER);
                Load_OnlineRecordParam_From_UI();
                await Setup_Necessary_Services();

                InitializeRecordComponentsForHardDevice();
                displayPage.MaxMinTreeView_SetItems();
                ReInitialize_Plot();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                ShowMessageBox(MainPageText.Error_Title_Text, ex.ToString());
            }
        }

        /// <summary>
        /// Fills deviceInfo from the registers, tells the protocol stack which meter report layout
        /// the device sends, and picks the model's properties by the MODEL value.
        /// </summary>
        private async Task ReadDeviceInfo()
        {
            DeviceInfo info = new DeviceInfo();
            info.Model = await protocolStack.ReadU32Register(TorvevanProtocol.Reg.MODEL);
            info.Mode = await protocolStack.ReadU32Register(TorvevanProtocol.Reg.MODE);
            info.MainAppVersion = await protocolStack.ReadU32Register(TorvevanProtocol.Reg.MAIN_APP_VERSION);
            info.BootloaderVersion = await protocolStack.ReadU32Register(TorvevanProtocol.Reg.BOOTLOADER_VERSION);
            info.HardwareVersion = await protocolStack.ReadU32Register(TorvevanProtocol.Reg.HARDWARE_VERSION);
            info.RawSerialNo = await protocolStack.ReadRegister(TorvevanProtocol.Reg.SERIAL_NO);
            info.ProtocolVersion = await protocolStack.ReadU32Register(TorvevanProtocol.Reg.PROTOCOL_VERSION);
            info.MinProtocolVersion = await protocolStack.ReadU32Register(TorvevanProtocol.Reg.MIN_ACCESSOR_PROTOCOL_VERSION);
            deviceInfo = info;

            protocolStack.TargetProtocolVersion = deviceInfo.ToFriendlyVersion(deviceInfo.ProtocolVersion);
            Device.Property = Array.Find(m_DeviceProperty.Table, p => p.ModelCode == deviceInfo.Model);
        }

        private void RefreshDeviceInfoLabels()
        {
            Model_Label.Content = Device.Property != null ? m_DeviceProperty.GetCustomAliasName(Device.Property.ModelName) : MainPageText.UnrecognizedModel;
            SerialNo_Label.Content = deviceInfo.SerialNoString;
            RunningMode_Label.Content = ((RunningMode)deviceInfo.Mode).ToString();
            PrimeSoftwareVersion_Label.Content = VersionToString(deviceInfo.MainAppVersion);
            PrimeHardwareVersion_Label.Content = VersionToString(deviceInfo.HardwareVersion);
            BootloaderVersion_Label.Content = VersionToString(deviceInfo.BootloaderVersion);
        }

        private string VersionToString(uint version)
        {
            return SemiConstants.VersionToString(version);
        }

        /// <summary>
        /// Starts the meter report at the record's sample interval, reads the load controller and
        /// sets up the VBUS ripple, Lua and fast charge services; run at the start and again once a
        /// firmware update has restarted the device.
        /// </summary>
        private async Task Setup_Necessary_Services()
        {
            torvevanMeter = new TorvevanProtocolMeterData(protocolStack);
            await torvevanMeter.MeterDataReport_Setup((uint)OnlineRecordParam.SampleSpeedDelay_ms, MeterDataReportHandler, false);
            await Load_LoadCon_Info();
            await Setup_VBUSRipple_And_Lua_Services();
            await Setup_FastChargeTrigger();
        }

        /// <summary>
        /// One meter sample. It drives the record's auto start and stop; while the record runs and
        /// is not masked, the sample adds to the summary (left rectangles over the previous recorded
        /// sample, as LoadBasicRecord sums a file) and goes into the three lists and the plot, which
        /// also takes the items' max/min. The readout and the max/min tree always show it.
        /// </summary>
        private void MeterDataReportHandler(byte[] packet)
        {
            USBMeterData_RealTime = torvevanMeter.Parse(packet);
            OnlineRecordAutoStartStop_Status_Machine();
            if (OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.RUNNING
                && !OnlineRecordStatus.OnlineRecordAutoStartStop_MaskRecord)
            {
                if (USB_Meter_Packet_List.Count > 0)
                {
                    lstUSBMeterData = USB_Meter_Packet_List.Last();
                    double seconds = (USBMeterData_RealTime.PacketTime - lstUSBMeterData.PacketTime) / 1e6;
                    SummaryData.Capacity += lstUSBMeterData.Current / 3600f * seconds;
                    SummaryData.Energy += lstUSBMeterData.Current * lstUSBMeterData.Voltage / 3600f * seconds;
                }
                SummaryData.Time = USBMeterData_RealTime.PacketTime;
                SummaryData.Platform = SummaryData.Energy / SummaryData.Capacity;
                ShowSummaryData();

                AddCurrentMeterDataToList();
                AddAuxDataToList();
                AddSensorDataToList(USBMeterData_RealTime.PacketTime);
                AddCurrentRealTimeUSBDataToPlot();
            }
            displayPage.UpdateMeterStringData(USBMeterData_RealTime.Voltage, USBMeterData_RealTime.Current, USBMeterData_RealTime.Power);
            displayPage.UpdateMaxMinData();
        }

        public void ShowMessageBox(string title, string message)
        {
            System.Windows.MessageBox.Show(mainWindow, message, title);
        }

        /// <summary>
        /// MainWindow calls this before it closes: the layouts are saved and the device let go.
        /// </summary>
        public async Task OnClosing()
        {
            Save_LayoutInfo();
            if (MainPageMode != PageMode.Connected)
                return;
            luaIDEPage.OnClosing();
            try
            {
                // A failed firmware update can leave no stack, or one already closed.
                if (protocolStack != null)
                    await protocolStack.CloseConnection();
            }
            catch (Exception exp)
            {
                Logger.Warn(exp.ToString());
            }
        }

        /// <summary>
        /// Re-reads whether the load controller is still there, and shows it.
        /// </summary>
        private async void loadConStatusRefresher(object sender, EventArgs e)
        {
            if (InUpdate)
                return;
            // The timer waits for this tick's reply, so ticks do not pile up behind a slow one.
            var timer = (System.Windows.Threading.DispatcherTimer)sender;
            timer.Stop();
            // Load_LoadCon_Info makes a new timer when the services start again after a firmware
            // update; the one it replaced stays stopped.
            if (timer != loadConStatusTimer)
                return;
            try
            {
                var info = await torvevanLoadCon.GetLoadConInfo();
                LoadCon_Status_Label.Content = String.Format(MainPageText.LoadCon_Status_Label_, ((TorvevanProtocolLoadCon.LoadConStatus)info.LoadConStatus).ToString());
            }
            catch (Exception exp)
            {
                Logger.Warn(exp.ToString());
            }
            timer.Start();
        }

        /// <summary>
        /// A temperature in kelvin as °C, e.g. 298.15 K gives "25.0°C"; outside the printable range
        /// (a missing or broken sensor) it gives "--.-°C".
        /// </summary>
        private string PrintTemperature_ZEDAI(float kelvin)
        {
            if (kelvin < PrintableMinimumTemperature || kelvin > PrintableMaximumTemperature)
                return "--.-°C";
            return String.Format("{0:0.0}°C", kelvin - 273.15f);
        }

        /// <summary>
        /// Shows how long one capture of Buffer_SampleCount samples takes at the chosen rate.
        /// </summary>
        private void CalAndDisplayTotalSampleTime()
        {
            // Null while InitializeComponent runs the count slider's first ValueChanged.
            if (VBUSHighSpeedTotalSampleTimeLabel != null)
                VBUSHighSpeedTotalSampleTimeLabel.Content = string.Format("{0:0.000}ms", Buffer_SampleCount * 1e3 / Freq_VBUSHighSpeedSample);
        }

        private void vbusRipplePanel_IsSelectedChanged(object sender, EventArgs e)
        {
            if (vbusRipplePanel.IsSelected && (this.OSC_layOutAnc != null))
            {
                OSC_layOutAnc.IsActive = true;
            }
        }

        /// <summary>
        /// UpdateFirmwareWindow's OK.
        /// </summary>
        public async void EnterFirmwareUpdate()
        {
            await MasterUpdateButtonClick_Task(Master_Update, null);
        }

        private async void Master_Update_Click(object sender, RoutedEventArgs e)
        {
            await MasterUpdateButtonClick_Task(sender, e);
        }
    }
}
