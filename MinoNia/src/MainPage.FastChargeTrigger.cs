using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TorvevanLib;

namespace MinoNia
{
    /// <summary>
    /// The fast charge trigger's protocols, sliders, service and value timer, and the firmware
    /// update's check and offer when a device connects.
    /// </summary>
    public partial class MainPage : Page
    {
        /// <summary>
        /// The protocols of FastChargeMode in its order, with what each lets the sliders set and
        /// their ranges in V and A. Release, Value_Update and Mode_Switch are commands, not
        /// protocols. The fixed-level protocols (QC2.0, FCP and AFC at 5/9/12 V, PD fixed at
        /// 5/9/12/15/20 V) step by 1 V, the one step that reaches each of their levels; VOOC and
        /// Apple 2.4 A only enter their mode.
        /// </summary>
        static readonly FastChargeProtocolInfo[] FastChargeProtocolTable = new FastChargeProtocolInfo[]
        {
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.QC_2P0, VoltageStepProgrammable = true, VoltageMin_V = 5, VoltageMax_V = 12, VoltageStep_V = 1 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.QC_3P0, VoltageStepProgrammable = true, VoltageMin_V = 3.6, VoltageMax_V = 12, VoltageStep_V = 0.2 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.PD_Fixed, VoltageStepProgrammable = true, CurrentProgrammable = true, VoltageMin_V = 5, VoltageMax_V = 20, VoltageStep_V = 1, CurrentMin_A = 0, CurrentMax_A = 5 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.PD_PPS, VoltageProgrammable = true, CurrentProgrammable = true, VoltageMin_V = 3.3, VoltageMax_V = 21, CurrentMin_A = 1, CurrentMax_A = 5 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.PD_PPS_KeepAlive, VoltageProgrammable = true, CurrentProgrammable = true, VoltageMin_V = 3.3, VoltageMax_V = 21, CurrentMin_A = 1, CurrentMax_A = 5 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.HUAWEI_SCP, VoltageProgrammable = true, CurrentProgrammable = true, VoltageMin_V = 3.4, VoltageMax_V = 5.5, CurrentMin_A = 0, CurrentMax_A = 5 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.HUAWEI_SSCP, VoltageProgrammable = true, CurrentProgrammable = true, VoltageMin_V = 3.4, VoltageMax_V = 10, CurrentMin_A = 0, CurrentMax_A = 4 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.HUAWEI_FCP, VoltageStepProgrammable = true, VoltageMin_V = 5, VoltageMax_V = 12, VoltageStep_V = 1 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.SAMSUNG_AFC, VoltageStepProgrammable = true, VoltageMin_V = 5, VoltageMax_V = 12, VoltageStep_V = 1 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.VOOC_STD_MODE, VoltageMin_V = 5, VoltageMax_V = 5 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.VOOC_SUPER_MODE, VoltageMin_V = 10, VoltageMax_V = 10 },
            new FastChargeProtocolInfo { Mode = TorvevanProtocolFastCharge.FastChargeMode.Apple2A4, VoltageMin_V = 5, VoltageMax_V = 5 },
        };

        /// <summary>
        /// Fills the protocol box, selects its first protocol and starts the timer that sends the
        /// sliders' values while the trigger runs. The trigger starts idle at the bus's 5 V, which
        /// is what a protocol with no programmable voltage sends.
        /// </summary>
        private void Init_FastChargeTrigger()
        {
            foreach (var info in FastChargeProtocolTable)
            {
                FastChargeProtocolList.Add(new KeyValuePair<string, FastChargeProtocolInfo>(info.Mode.ToString(), info));
            }
            FastChargeProtocolSelect_ComboBox.SelectionChanged += FastChargeProtocolSelect_ComboBox_SelectionChanged;
            FastChargeProtocolSelect_ComboBox.ItemsSource = FastChargeProtocolList;
            FastChargeProtocolSelect_ComboBox.SelectedIndex = 0;
            FastChargeTriggerStatus = new FastChargeTriggerStatus_t { PrimeStatus = FastChargePrimeStatus.Not_Running, Voltage_mV = 5000 };

            FastChargeTrigger_Value_Change_Timer = new DispatcherTimer();
            FastChargeTrigger_Value_Change_Timer.Tick += new EventHandler(FastChargeTrigger_Value_Change_Refresher);
            FastChargeTrigger_Value_Change_Timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            FastChargeTrigger_Value_Change_Timer.Start();
        }

        /// <summary>
        /// The fast charge service on the current protocol stack. Its first command is sent with
        /// createDaemon, which registers the caller ID that every later command reuses; without
        /// it the replies come to an unregistered ID and each command times out.
        /// </summary>
        private async Task Setup_FastChargeTrigger()
        {
            torvevanProtocolFastCharge = new TorvevanProtocolFastCharge(protocolStack);
            await torvevanProtocolFastCharge.FastChargeCommand(new uint[] { (uint)TorvevanProtocolFastCharge.FastChargeCommandType.CREATE_INTERFACE }, true);
        }

        /// <summary>
        /// The sliders take the selected protocol's ranges; only those it can program are enabled.
        /// </summary>
        private void FastChargeProtocolSelect_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FastChargeProtocolInfo info = ((KeyValuePair<string, FastChargeProtocolInfo>)FastChargeProtocolSelect_ComboBox.SelectedItem).Value;
            VoltageSlider.Minimum = info.VoltageMin_V;
            VoltageSlider.Maximum = info.VoltageMax_V;
            VoltageSlider.IsEnabled = info.VoltageProgrammable;
            VoltageStepSlider.Minimum = info.VoltageMin_V;
            VoltageStepSlider.Maximum = info.VoltageMax_V;
            VoltageStepSlider.TickFrequency = info.VoltageStep_V;
            VoltageStepSlider.IsSnapToTickEnabled = true;
            VoltageStepSlider.IsEnabled = info.VoltageStepProgrammable;
            CurrentLimitSlider.Minimum = info.CurrentMin_A;
            CurrentLimitSlider.Maximum = info.CurrentMax_A;
            CurrentLimitSlider.IsEnabled = info.CurrentProgrammable;
        }

        /// <summary>
        /// Takes the model's firmware updater, brings its package up to date from the server and,
        /// when the package holds newer firmware than the device runs, offers the update.
        /// </summary>
        private async void Check_FirmwareUpdate()
        {
            updater = mainWindow.GetUpdater(deviceInfo.Model);
            await updater.Run();
            if (updater.LocalFirmwareVersion > (deviceInfo.MainAppVersion & 0x5AFFFFFFu))
            {
                UpdateFirmwareWindow w = new UpdateFirmwareWindow(this, deviceName, VersionToString(updater.LocalFirmwareVersion | 0xA5000000u), VersionToString(deviceInfo.MainAppVersion), updater.LatestChangeLog, updater.FullChangeLog);
                w.Owner = mainWindow;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                w.Show();
            }
        }
    }
}
