using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using TorvevanLib;
using MinoNia.Resources;

namespace MinoNia
{
    /// <summary>
    /// The online record's state, item rows and sample lists, the record file entry for MainWindow,
    /// and the device's model properties.
    /// </summary>
    public partial class MainPage : Page
    {
        public enum OnlineRecordPrimeStatus_t
        {
            /// <summary>
            /// No record has been created since the page opened.
            /// </summary>
            NOT_RUNNING,
            /// <summary>
            /// Created, not started yet.
            /// </summary>
            NOT_ISSUED,
            RUNNING,
            PAUSED,
            STOPPED,
        }

        enum OnlineRecordAutoStartStopStatus_t
        {
            NO_FILE,
            NOT_ENABLED,
            WAIT_FOR_START_CONDITION,
            WAIT_FOR_STOP_CONDITION,
            WAIT_FOR_STOP_SURE_CONDITION,
            STOP_SURE,
            MANUAL_STOP,
        }

        struct OnlineRecordStatus_t
        {
            public OnlineRecordPrimeStatus_t OnlineRecordPrimeStatus;
            public OnlineRecordAutoStartStopStatus_t OnlineRecordAutoStartStopStatus;
            /// <summary>
            /// True while samples are not to be recorded: before the start condition and once the
            /// record has stopped itself.
            /// </summary>
            public bool OnlineRecordAutoStartStop_MaskRecord;
            public DateTime FirstStopConditionReachedTime;
        }

        /// <summary>
        /// Indices of the common items in the flat item order (basic, then auxiliary, then sensor
        /// items), or -1 when absent; set by EvaluateCommonIndex.
        /// </summary>
        struct FastRecordItemIndex_t
        {
            public int Voltage, Current, DP, DM, Capacity, Energy, Power;
        }

        /// <summary>
        /// Capacity in Ah and energy in Wh summed over the record, the time of its last sample in
        /// microseconds, and the plateau voltage (Energy / Capacity).
        /// </summary>
        struct SummaryData_t
        {
            public double Capacity, Energy, Platform;
            public ulong Time;
        }

        /// <summary>
        /// What Load_OnlineRecordParam_From_UI took from the record's boxes.
        /// </summary>
        struct OnlineRecordParam_t
        {
            public int SampleSpeedDelay_ms, RecordAutoStartThreshold_mA, RecordAutoStopThreshold_mA, RecordAutoStopMakeSureTime_Sec;
        }

        /// <summary>
        /// Power in W with the capacity and energy summed up to one sample.
        /// </summary>
        class AuxiliaryData_t
        {
            public float ThisPointCapacity, ThisPointEnergy, Power;
        }

        class SensorDataPoint
        {
            public double value;
        }

        /// <summary>
        /// A value that its source keeps current, such as a load controller temperature, and that a
        /// sensor item samples at each row.
        /// </summary>
        public class DataPackage_t
        {
            public double data;
        }

        /// <summary>
        /// The least and greatest value seen; double.MaxValue and double.MinValue mean none yet.
        /// </summary>
        public class MaxMinStorage_t
        {
            public double MinValue = double.MaxValue, MaxValue = double.MinValue;

            public void Clear()
            {
                MinValue = double.MaxValue;
                MaxValue = double.MinValue;
            }

            public void EvaluateNewPoint(double value)
            {
                MinValue = Math.Min(MinValue, value);
                MaxValue = Math.Max(MaxValue, value);
            }
        }

        /// <summary>
        /// One row of the record item lists: what the row's check boxes and colour picker bind to,
        /// and the item's max/min. A change to the display, scale-to-zero or colour rebuilds the
        /// plot, and a change to whether a source item is recorded re-evaluates the auxiliary items
        /// made from it; neither while PreventReInitializeSeries is set.
        /// </summary>
        public class OnlineRecordItemDataBind_t : INotifyPropertyChanged
        {
            readonly MainPage mainPage;

            public OnlineRecordItemDataBind_t(MainPage main)
            {
                mainPage = main;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string ItemName { get; set; }
            public string ItemUnit { get; set; }
            public string TrackerFormatter;
            public float GridRounding = 0.1f;
            public bool ShowMaxMin, isDependent;
            public OnlineRecord.RecordItemType recordItemType;
            public DataPackage_t DataPackageSource;
            public MaxMinStorage_t maxMinStorage = new MaxMinStorage_t();

            public bool displayEnabled;
            public bool DisplayEnabled { get { return displayEnabled; } set { Set(ref displayEnabled, value, true); } }

            bool toGroundValue;
            public bool toGround { get { return toGroundValue; } set { Set(ref toGroundValue, value, true); } }

            Color selectedColor;
            public Color SelectedColor { get { return selectedColor; } set { Set(ref selectedColor, value, true); } }

            bool recordEnabled = true;
            public bool RecordEnabled
            {
                get { return recordEnabled; }
                set
                {
                    if (Set(ref recordEnabled, value, false) && !isDependent && !mainPage.PreventReInitializeSeries)
                        mainPage.AuxRecordItemListView_ReEvaluate();
                }
            }

            bool isRecordEnabledChangeable = true, isDisplayEnabledChangeable = true, isToGroundChangeable = true;
            public bool IsRecordEnabledChangeable { get { return isRecordEnabledChangeable; } set { Set(ref isRecordEnabledChangeable, value, false); } }
            public bool IsDisplayEnabledChangeable { get { return isDisplayEnabledChangeable; } set { Set(ref isDisplayEnabledChangeable, value, false); } }
            public bool IsToGroundChangeable { get { return isToGroundChangeable; } set { Set(ref isToGroundChangeable, value, false); } }

            /// <summary>
            /// Stores a changed value and tells the bindings; false when the value was the same.
            /// </summary>
            bool Set<T>(ref T field, T value, bool replot, [CallerMemberName] string name = null)
            {
                if (EqualityComparer<T>.Default.Equals(field, value))
                    return false;
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                if (replot && !mainPage.PreventReInitializeSeries)
                    mainPage.ReInitialize_Plot();
                return true;
            }
        }

        #region Online Record State
        OnlineRecordStatus_t OnlineRecordStatus;
        FastRecordItemIndex_t FastRecordItemIndex;
        SummaryData_t SummaryData;
        OnlineRecordParam_t OnlineRecordParam;

        ObservableCollection<OnlineRecordItemDataBind_t> OnlineRecordItemDataBind = new ObservableCollection<OnlineRecordItemDataBind_t>();
        ObservableCollection<OnlineRecordItemDataBind_t> OnlineRecordAuxItemDataBind = new ObservableCollection<OnlineRecordItemDataBind_t>();
        ObservableCollection<OnlineRecordItemDataBind_t> OnlineRecordSensorItemDataBind = new ObservableCollection<OnlineRecordItemDataBind_t>();

        /// <summary>
        /// The samples of the record, one entry of each list per sample.
        /// </summary>
        List<TorvevanProtocolMeterData.USBMeterData_t> USB_Meter_Packet_List = new List<TorvevanProtocolMeterData.USBMeterData_t>();
        List<AuxiliaryData_t> AuxiliaryData_List = new List<AuxiliaryData_t>();
        List<List<SensorDataPoint>> Sensor_Data = new List<List<SensorDataPoint>>();
        /// <summary>
        /// The newest meter sample.
        /// </summary>
        TorvevanProtocolMeterData.USBMeterData_t USBMeterData_RealTime;

        /// <summary>
        /// Flat indices of the items shown on the plot, in series order.
        /// </summary>
        List<int> ItemTarget = new List<int>();
        bool PreventReInitializeSeries;
        bool OR_Stopping;
        bool OnlineRecordAutoStartStop_Status_Machine_Entered;
        List<byte[]> PD_RawReports = new List<byte[]>();

        /// <summary>
        /// Units of the item types a record file holds, for its items' rows.
        /// </summary>
        Dictionary<OnlineRecord.RecordItemType, string> RecordItemTypeUnitDictionary = new Dictionary<OnlineRecord.RecordItemType, string>
        {
            { OnlineRecord.RecordItemType.VOLTAGE, "V" },
            { OnlineRecord.RecordItemType.CURRENT, "A" },
            { OnlineRecord.RecordItemType.TEMPERATURE, "C" },
        };

        /// <summary>
        /// A loaded record's items get the colours the live items have.
        /// </summary>
        Dictionary<string, Color> RecordItemDefaultColor = new Dictionary<string, Color>
        {
            { "VBUS", Color.FromArgb(255, 255, 255, 0) },
            { "IBUS", Color.FromArgb(255, 0, 255, 255) },
            { "D+", Color.FromArgb(255, 255, 127, 127) },
            { "D-", Color.FromArgb(255, 0, 255, 0) },
            { "T_User", Color.FromArgb(0xff, 0x2b, 0x6f, 0xff) },
            { "T_Core", Color.FromArgb(0xff, 0xff, 0x63, 0x00) },
        };
        #endregion

        /// <summary>
        /// The load controller's temperatures; sensor items sample DP_TUser and DP_TCore.
        /// </summary>
        LoadConStatus_Local_t LoadConStatus_Local = new LoadConStatus_Local_t { DP_TUser = new DataPackage_t(), DP_TCore = new DataPackage_t() };

        /// <summary>
        /// The connected model's properties; Property stays null until the device info is read.
        /// </summary>
        m_DeviceProperty Device = new m_DeviceProperty();

        /// <summary>
        /// Takes the record parameters from their boxes: the sample interval in ms (1 to 65535), the
        /// start and stop currents in mA and the stop confirmation time in seconds (0 or more). The
        /// first improper entry is shown and false returned, leaving OnlineRecordParam as it was.
        /// </summary>
        private bool Load_OnlineRecordParam_From_UI()
        {
            if (!ReadRecordParam(OR_SampleRate_TB, 1, ushort.MaxValue, MainPageText.OutOfRange, out int sampleSpeedDelay_ms)
                || !ReadRecordParam(OR_StartCurrent_TB, 0, int.MaxValue, MainPageText.ImproperStartCurrent_text, out int startThreshold_mA)
                || !ReadRecordParam(OR_StopCurrent_TB, 0, int.MaxValue, MainPageText.ImproperStopCurrent_Text, out int stopThreshold_mA)
                || !ReadRecordParam(OR_StopConfirmTime_TB, 0, int.MaxValue, MainPageText.Improper_StopTime_Text, out int stopConfirm_Sec))
                return false;
            OnlineRecordParam.SampleSpeedDelay_ms = sampleSpeedDelay_ms;
            OnlineRecordParam.RecordAutoStartThreshold_mA = startThreshold_mA;
            OnlineRecordParam.RecordAutoStopThreshold_mA = stopThreshold_mA;
            OnlineRecordParam.RecordAutoStopMakeSureTime_Sec = stopConfirm_Sec;
            return true;
        }

        /// <summary>
        /// A box holding no whole number shows improperText; one outside min to max, OutOfRange.
        /// </summary>
        private bool ReadRecordParam(TextBox box, int min, int max, string improperText, out int value)
        {
            if (!int.TryParse(box.Text, out value))
            {
                ShowMessageBox(MainPageText.Error_Title_Text, improperText);
                return false;
            }
            if (value < min || value > max)
            {
                ShowMessageBox(MainPageText.Error_Title_Text, MainPageText.OutOfRange);
                return false;
            }
            return true;
        }

        private void SummaryDataClear()
        {
            SummaryData = new SummaryData_t();
            ShowSummaryData();
        }

        /// <summary>
        /// Puts every sample held into the rebuilt plot, with the auxiliary and sensor values of the
        /// same index.
        /// </summary>
        private void Deliver_USBMeterPackets_To_Plot()
        {
            for (int i = 0; i < USB_Meter_Packet_List.Count; i++)
            {
                AddOnePointPlot(USB_Meter_Packet_List[i], AuxiliaryData_List[i], Sensor_Data[i]);
            }
        }

        /// <summary>
        /// MainWindow's open-file menu: a PD listener capture opens in the PD listener pane, any
        /// other file as a record on the chart, whose loader reports a file that is neither.
        /// </summary>
        public void OpenRecordFile(string fileName)
        {
            var record = new OnlineRecord(this, OnlineRecord.OperationMode.Reader);
            try
            {
                record.OpenRecord(fileName);
            }
            catch (Exception)
            {
                // LoadBasicRecord below shows why the file does not open.
            }
            if (record.CheckFastType(OnlineRecord.FastType.TORVEVAN_PD_LISTENER_SERIALIZED))
                LoadListenerFromFile(fileName);
            else
                LoadBasicRecord(fileName);
        }
    }
}
