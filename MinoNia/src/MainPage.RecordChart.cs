/*
 * Loads a saved meter record into the page's item lists, per-sample packet, auxiliary and sensor
 * lists, then rebuilds the chart from them. For live devices it sets up fixed item indices,
 * appends each real-time sample to the same lists, and plots it. LoadBasicRecord and
 * InitializeRecordComponentsForHardDevice fill All_ORID (main, auxiliary and sensor item groups,
 * in that order), and ReInitialize_Plot walks that order to build one Y axis and series per
 * displayed item. AddOnePointPlot must feed points in that same order. An automatic start/stop
 * state machine and the X-axis time label formatter complete the file.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace MinoNia {
    public partial class MainPage : Page {

        //Begin Load Format Specified
        private void LoadBasicRecord(string fileName) {
            // Both index dictionaries are replaced rather than cleared, so names from a previously
            // loaded record or device cannot linger.
            OnlineRecordItemDataBind_IndexDict = new System.Collections.Generic.Dictionary<string, int>();
            Dictionary<string, int> Aux_Index_Lookup_Dict = new Dictionary<string, int>();
            var newRecord = new OnlineRecord(this, OnlineRecord.OperationMode.Reader);

            OnlineRecordAuxItemDataBind_IndexDict = new Dictionary<string, int>();

            // Maps a sensor item's position in OnlineRecordSensorItemDataBind to its column in
            // each read row. For columns Time, VBUS, IBUS, T1, sensor 0 maps to column 3.
            Dictionary<int, int> SensorItem2OriginalIndex = new System.Collections.Generic.Dictionary<int, int>();

            //Begin Open and Check file
            try {
                newRecord.OpenRecord(fileName);
            } catch (Exception exc) {
                // A file that cannot be opened aborts before any existing list or plot state is
                // touched.
                ShowMessageBox("Error", "Failed to open record file " + fileName + "\r\n" + exc.ToString());
                return;
            }

            // This flag stays true through the list rebuild and plot rebuild below, and is cleared
            // at the end of the method. The type-check failure path clears it before returning.
            PreventReInitializeSeries = true;
            // Only the offline and online record types are accepted. Anything else is rejected
            // before the item lists are cleared.
            if (!newRecord.CheckFastType(OnlineRecord.FastType.TORVEVAN_OFFLINE_RECORD) &&
                !newRecord.CheckFastType(OnlineRecord.FastType.TORVEVAN_ONLINE_RECORD)) {
                ShowMessageBox("Error", "The file is neither online record or offline record.");
                PreventReInitializeSeries = false;
                return;
            }
            //End Open and Check file
            //Begin ReInitialize Record Item for Row. Also map all dependent items that need to be calculated
            All_ORID = new ObservableCollection<ObservableCollection<OnlineRecordItemDataBind_t>>() {
                OnlineRecordItemDataBind, OnlineRecordAuxItemDataBind, OnlineRecordSensorItemDataBind
            };
            // The three collections are cleared in place, not replaced, so All_ORID and any
            // bindings keep referring to the same objects.
            OnlineRecordItemDataBind.Clear();
            OnlineRecordAuxItemDataBind.Clear();
            OnlineRecordSensorItemDataBind.Clear();

            bool hasI = false;
            bool hasV = false;
            // Counts columns in the record, including the skipped Time column, so it stays the row
            // index of the current descriptor.
            int newRecord_read_index = 0;
            foreach (var descriptor in newRecord.RecordItemDescriptors) { //Tell the system what item there are
                OnlineRecordItemDataBind_t rid_elem = new OnlineRecordItemDataBind_t(this);
                var TargetList = OnlineRecordItemDataBind;

                rid_elem.isDependent = false;
                rid_elem.IsDisplayEnabledChangeable = true;
                rid_elem.IsRecordEnabledChangeable = false;
                rid_elem.IsToGroundChangeable = true;
                // Time gets no item in any list. The index still advances so later columns keep
                // their true row positions.
                if (newRecord.RecordItemStrings[newRecord_read_index].Equals("Time")) {
                    newRecord_read_index++;
                    continue;
                } else if (newRecord.RecordItemStrings[newRecord_read_index].Equals("IBUS")) {
                    //IBUS
                    rid_elem.ShowMaxMin = true;
                    rid_elem.DisplayEnabled = true; hasI = true;
                } else if (newRecord.RecordItemStrings[newRecord_read_index].Equals("VBUS")) {
                    //VBUS
                    rid_elem.ShowMaxMin = true;
                    rid_elem.DisplayEnabled = true; hasV = true;
                } else if (newRecord.RecordItemStrings[newRecord_read_index].Equals("D+") || newRecord.RecordItemStrings[newRecord_read_index].Equals("D-")) {
                    //D+D-
                } else {
                    rid_elem.DisplayEnabled = true;
                    rid_elem.ShowMaxMin = true;
                    // Any name other than Time, IBUS, VBUS, D+ and D- is treated as a sensor item
                    // and routed to the sensor list.
                    TargetList = OnlineRecordSensorItemDataBind;
                    SensorItem2OriginalIndex.Add(OnlineRecordSensorItemDataBind.Count, newRecord_read_index);
                }
                rid_elem.ItemName = newRecord.RecordItemStrings[newRecord_read_index];
                try {
                    // A missing unit is reported but does not stop the load. The item is still
                    // added with its unit unset.
                    rid_elem.ItemUnit = RecordItemTypeUnitDictionary[(OnlineRecord.RecordItemType)descriptor.ItemType];
                } catch (Exception exc) {
                    ShowMessageBox(MinoNia.Resources.MainPageText.Error_Title_Text, "Cannot parse unit for " + descriptor.ItemType.ToString() + "\r\n" + exc.ToString());
                }
                try {
                    // When no default colour exists for the name, the item keeps whatever colour
                    // it was constructed with.
                    rid_elem.SelectedColor = RecordItemDefaultColor[rid_elem.ItemName];
                } catch (Exception) {
                    //DO NOTHING
                }

                TargetList.Add(rid_elem);
                // Stores the row index minus one, which equals the position among non-Time columns
                // when Time is the first column. With Time at 0 and VBUS at 1, VBUS is stored as
                // 0.
                if (IsInBasicList(rid_elem.ItemName))
                    OnlineRecordItemDataBind_IndexDict.Add(rid_elem.ItemName, newRecord_read_index - 1);
                newRecord_read_index++;
            }

            // The counter is reused from zero to number the derived items within the auxiliary
            // list.
            newRecord_read_index = 0;

            // Power and energy need both voltage and current, while capacity below needs only
            // current. With both present the auxiliary order is PBUS 0, Energy 1, Capacity 2. With
            // current only, Capacity becomes 0.
            if (hasI && hasV) {//add PBUS and Energy
                OnlineRecordItemDataBind_t newRecordItem = new OnlineRecordItemDataBind_t(this);
                newRecordItem.ItemName = "PBUS"; newRecordItem.ItemUnit = "W";
                newRecordItem.isDependent = true;
                newRecordItem.IsDisplayEnabledChangeable = true;
                newRecordItem.IsRecordEnabledChangeable = false;
                newRecordItem.IsToGroundChangeable = true;
                newRecordItem.ShowMaxMin = true;
                newRecordItem.SelectedColor = Color.FromArgb(255, 255, 0, 0);
                OnlineRecordAuxItemDataBind.Add(newRecordItem);
                // The code treats a negative FindItemIndexByKey result as absent, as with Time
                // below. Here it records where, if anywhere, the file itself holds a column of the
                // derived name.
                Aux_Index_Lookup_Dict.Add(newRecordItem.ItemName, newRecord.FindItemIndexByKey(newRecordItem.ItemName));
                OnlineRecordAuxItemDataBind_IndexDict.Add(newRecordItem.ItemName, newRecord_read_index);
                newRecord_read_index++;

                newRecordItem = new OnlineRecordItemDataBind_t(this);
                newRecordItem.ItemName = "Energy"; newRecordItem.ItemUnit = "Wh";
                newRecordItem.isDependent = true;
                newRecordItem.IsDisplayEnabledChangeable = true;
                newRecordItem.IsRecordEnabledChangeable = false;
                newRecordItem.IsToGroundChangeable = true;
                newRecordItem.SelectedColor = Color.FromArgb(255, 255, 0, 255);
                newRecordItem.GridRounding = 5e-3f;
                OnlineRecordAuxItemDataBind.Add(newRecordItem);
                Aux_Index_Lookup_Dict.Add(newRecordItem.ItemName, newRecord.FindItemIndexByKey(newRecordItem.ItemName));
                OnlineRecordAuxItemDataBind_IndexDict.Add(newRecordItem.ItemName, newRecord_read_index);
                newRecord_read_index++;
            }

            if (hasI) {//add Capacity
                OnlineRecordItemDataBind_t newRecordItem = new OnlineRecordItemDataBind_t(this);
                newRecordItem.ItemName = "Capacity"; newRecordItem.ItemUnit = "Ah";
                newRecordItem.isDependent = true;
                newRecordItem.IsDisplayEnabledChangeable = true;
                newRecordItem.IsRecordEnabledChangeable = false;
                newRecordItem.IsToGroundChangeable = true;
                newRecordItem.GridRounding = 5e-3f;
                newRecordItem.SelectedColor = Color.FromArgb(255, 255, 255, 255);
                OnlineRecordAuxItemDataBind.Add(newRecordItem);
                Aux_Index_Lookup_Dict.Add(newRecordItem.ItemName, newRecord.FindItemIndexByKey(newRecordItem.ItemName));
                OnlineRecordAuxItemDataBind_IndexDict.Add(newRecordItem.ItemName, newRecord_read_index);
                newRecord_read_index++;
            }

            // Time is mandatory because every row's packet time comes from it. The abort happens
            // after the item lists are rebuilt but before stored packets are cleared.
            int TimeIndex = newRecord.FindItemIndexByKey("Time");

            if (TimeIndex < 0) {
                ShowMessageBox("Error", "Necessary track \"Time\" is not in the record. Load aborted.");
                return;
            }

            USB_Meter_Packet_List.Clear();
            double[] ReadLine;

            OnlineRecordStartTime = newRecord.RecordStartTime;

            // CurLine starts as a default value, so on the first row LstLine has zero time and
            // zero current. The first row therefore adds nothing to capacity or energy.
            TorvevanLib.TorvevanProtocolMeterData.USBMeterData_t CurLine = new TorvevanLib.TorvevanProtocolMeterData.USBMeterData_t();
            TorvevanLib.TorvevanProtocolMeterData.USBMeterData_t LstLine;

            // Missing columns give -1 here, and the row loop then leaves the matching packet
            // fields at their defaults.
            int Index_V = newRecord.FindItemIndexByKey("VBUS");
            int Index_I = newRecord.FindItemIndexByKey("IBUS");
            int Index_DP = newRecord.FindItemIndexByKey("D+");
            int Index_DM = newRecord.FindItemIndexByKey("D-");

            //End ReInitialize Record Item for Row
            //Begin Load Each USB Meter Data Point
            EvaluateCommonIndex();
            displayPage.MaxMinTreeView_SetItems();
            while (true) {
                try {
                    // The loop has no other exit: any exception in its body, from reading or from
                    // indexing a row, ends loading and keeps the rows already added.
                    ReadLine = newRecord.PureNumber_ReadNext();
                    LstLine = CurLine; CurLine = new TorvevanLib.TorvevanProtocolMeterData.USBMeterData_t();
                    // The row's time in seconds becomes whole microseconds, so 1.5 becomes
                    // 1500000.
                    CurLine.PacketTime = (ulong)(ReadLine[TimeIndex] * 1e6);
                    if (Index_V != -1) CurLine.Voltage = (float)ReadLine[Index_V];
                    if (Index_I != -1) CurLine.Current = (float)ReadLine[Index_I];
                    // Power is computed from the row rather than read, so it exists only when both
                    // voltage and current columns do.
                    if (Index_V > -1 && Index_I > -1) CurLine.Power = CurLine.Voltage * CurLine.Current;
                    if (Index_DP != -1) CurLine.VoltageDP = (float)ReadLine[Index_DP];
                    if (Index_DM != -1) CurLine.VoltageDM = (float)ReadLine[Index_DM];

                    USB_Meter_Packet_List.Add(CurLine);

                    // PacketTime is unsigned, so rows must have non-decreasing time; a smaller
                    // time would wrap to a huge delta.
                    ulong DeltaTime_us = CurLine.PacketTime - LstLine.PacketTime;
                    // Integration uses the previous row's values over the elapsed interval. For 2
                    // A held for 1000000 us this adds 2 / 3600 * 1 ≈ 0.000556 Ah. Energy
                    // multiplies in voltage the same way to give Wh.
                    SummaryData.Capacity += LstLine.Current / 3600f * (DeltaTime_us / 1e6);
                    SummaryData.Energy += LstLine.Current * LstLine.Voltage / 3600f * (DeltaTime_us / 1e6);
                    // The running totals accumulate into SummaryData across rows, and Time ends up
                    // as the last row's packet time.
                    SummaryData.Time = CurLine.PacketTime;

                    // One auxiliary entry per row keeps AuxiliaryData_List aligned with
                    // USB_Meter_Packet_List by position. It holds running totals at that row, not
                    // per-row increments.
                    AuxiliaryData_t AuxDataPoint = new AuxiliaryData_t();
                    AuxDataPoint.ThisPointCapacity = (float)SummaryData.Capacity;
                    AuxDataPoint.ThisPointEnergy = (float)SummaryData.Energy;
                    AuxDataPoint.Power = CurLine.Power;
                    AuxiliaryData_List.Add(AuxDataPoint);

                    int OnlineRecordSensorItemDataBind_Index = 0;
                    List<SensorDataPoint> SensorDataPoint_Temporary = new List<SensorDataPoint>();
                    foreach (var sensorItem in OnlineRecordSensorItemDataBind) {
                        // Sensor values are collected in sensor-list order, which AddOnePointPlot
                        // relies on when it indexes sensorData by sensor position.
                        SensorDataPoint_Temporary.Add(new SensorDataPoint { value = ReadLine[SensorItem2OriginalIndex[OnlineRecordSensorItemDataBind_Index]] });
                        OnlineRecordSensorItemDataBind_Index++;
                    }
                    Sensor_Data.Add(SensorDataPoint_Temporary);
                } catch (Exception) {
                    break;
                }
            }
            //End Load Each USB Meter Data Point
            SummaryData.Platform = SummaryData.Energy / SummaryData.Capacity;
            // Runs after the loop, so the summary reflects the totals over all rows read.
            ShowSummaryData();
            //Begin Call ReInitialize_Plot
            //Creating Plot related Structure
            if (newRecord.RecordTitle != null)
                GraphTitle_TB.Text = newRecord.RecordTitle;
            else
                GraphTitle_TB.Text = "";
            // The loaded title is applied directly below, so the apply button starts disabled
            // until the text is edited.
            ApplyChartNameButton.IsEnabled = false;
            plotViewModel.SetChartTitle(GraphTitle_TB.Text);
            ExportRecordButton.IsEnabled = true;
            // The plot is rebuilt from the freshly filled lists before the time scale is set on
            // the new axes.
            ReInitialize_Plot();
            plotViewModel.SetProperTimeScale();
            PreventReInitializeSeries = false;
            //End Call ReInitialize_Plot
            displayPage.UpdateMaxMinData();
        }
        //End Load Format Specified

        private void ReInitialize_Plot() {
            // These defaults survive only when there is no view model. With a view model, the
            // saved range comes from its first axis, or is 0 to 0 when it has none.
            double min = 0, max = 10;
            //Begin Remember current min and max x axis
            if (plotViewModel != null) {
                if (plotViewModel.SimplePlotModel.Axes.Count > 0) {
                    // Axis 0 is the X axis, since it is always added first below. Its visible
                    // range is saved here and restored by the zoom after the rebuild.
                    min = plotViewModel.SimplePlotModel.Axes[0].ActualMinimum;
                    max = plotViewModel.SimplePlotModel.Axes[0].ActualMaximum;
                } else {
                    min = 0; max = 0;
                }
            }
            //End Remember current min and max x axis

            //Begin Clean all plot related
            plotViewModel.CleanAxis();
            plotViewModel.CleanData();
            plotViewModel.CleanLineSerial();
            ItemTarget.Clear();
            //End Clean all plot related

            //Begin Add X Axis
            OxyPlot.Axes.LinearAxis plotXAxis = new OxyPlot.Axes.LinearAxis {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                Title = "Time",
                MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                MinorGridlineStyle = OxyPlot.LineStyle.None,
                Key = "XAxis",
                AbsoluteMinimum = 0,
                MajorGridlineColor = OxyPlot.OxyColor.FromArgb(0xff, 0x50, 0x50, 0x50),
                MinorGridlineColor = OxyPlot.OxyColor.FromArgb(0xff, 0x50, 0x50, 0x50),
                TicklineColor = OxyPlot.OxyColor.FromArgb(0xff, 0x50, 0x50, 0x50),
                AxislineColor = OxyPlot.OxyColor.FromArgb(0xff, 0xff, 0xff, 0xff),
                LabelFormatter = TimeAxis_Formatter
            };
            // The X axis must be added before any Y axis so that Axes[0] is the time axis on the
            // next rebuild.
            plotViewModel.AddAxis(plotXAxis);
            //End Add X Axis

            //Begin Fill Y Axis
            int axis_index = 0;
            // Walks main, auxiliary and sensor items in All_ORID order, which is the same order
            // AddOnePointPlot uses when adding points.
            foreach (var itemGroup in All_ORID) {
                foreach (var elem in itemGroup) {
                    if (elem.displayEnabled) {
                        // ItemTarget records the global position of each displayed item. With four
                        // main items, PBUS is 4 even if D+ is hidden.
                        ItemTarget.Add(axis_index);
                        // Only the item at global position 0 goes on the left. Every other axis
                        // goes on the right, at a tier equal to its global position.
                        OxyPlot.Axes.LinearAxis PlotYAxis = new OxyPlot.Axes.LinearAxis {
                            Position = (axis_index > 0) ? OxyPlot.Axes.AxisPosition.Right : OxyPlot.Axes.AxisPosition.Left,
                            Title = elem.ItemName + "(" + elem.ItemUnit + ")",
                            MajorGridlineStyle = OxyPlot.LineStyle.Solid,
                            MinorGridlineStyle = OxyPlot.LineStyle.None,
                            IsZoomEnabled = false,
                            Key = "YAxis" + axis_index.ToString(),
                            MajorGridlineColor = OxyPlot.OxyColor.FromArgb(0xff, 0x50, 0x50, 0x50),
                            MinorGridlineColor = OxyPlot.OxyColor.FromArgb(0xff, 0x50, 0x50, 0x50),
                            TicklineColor = OxyPlot.OxyColor.FromArgb(elem.SelectedColor.A, elem.SelectedColor.R, elem.SelectedColor.G, elem.SelectedColor.B),
                            AxislineColor = OxyPlot.OxyColor.FromArgb(elem.SelectedColor.A, elem.SelectedColor.R, elem.SelectedColor.G, elem.SelectedColor.B),
                            PositionTier = axis_index
                        };

                        // In the tracker text, {1} and {2} are the X axis title and value, and {0}
                        // and {4} are the series title and Y value.
                        OxyPlot.Series.LineSeries currentSeries = new OxyPlot.Series.LineSeries() {
                            Title = elem.ItemName + "(" + elem.ItemUnit + ")",
                            Color = OxyPlot.OxyColor.FromArgb(elem.SelectedColor.A, elem.SelectedColor.R, elem.SelectedColor.G, elem.SelectedColor.B),
                            XAxisKey = "XAxis",
                            TrackerFormatString = "{1}:{2}ms\r\n{0}:{4:0.00000}",
                            YAxisKey = "YAxis" + axis_index.ToString()
                        };

                        plotViewModel.AddAxis(PlotYAxis);
                        plotViewModel.AddLineSerial(currentSeries, elem.toGround, elem.GridRounding);
                    }
                    // Advances for hidden items as well, so axis keys and ItemTarget values stay
                    // equal to global item positions.
                    axis_index++;
                }
            }
            //End Fill Y Axis

            //Begin Update Plot Parameters. Hide, Show, Set Margin to Push Update to Plot Data
            plotViewModel.InvalidateParamEdit();
            // The changing context is used only while an online record is running, and the
            // not-changing context in every other case.
            plotViewModel.Set_Not_Changing_Context();
            if (OnlineRecordStatus.OnlineRecordPrimeStatus == OnlineRecordPrimeStatus_t.RUNNING) {
                plotViewModel.Set_Changing_Context();
            }
            // Runs only after every axis and series above has been added.
            Deliver_USBMeterPackets_To_Plot();
            //End Update Plot Parameters. Hide, Show, Set Margin to Push Update to Plot Data

            //Begin Copy data from List<MeterData, Sensor or Other> to List<Plot Point>
            plotViewModel.SimplePlotModel.InvalidatePlot(false);
            // Clearing and then restoring the DataContext makes WPF re-apply bindings, because
            // assigning the same object again would not register as a change.
            displayPage.plotView1.DataContext = null;//Anti Aliasing released after this
            displayPage.plotView1.DataContext = plotViewModel;//Anti Aliasing display after this

            //End Copy data from List<MeterData, Sensor or Other> to List<Plot Point>

            plotViewModel.SimplePlotModel.Axes[0].Zoom(min, max);

            // Cleared only after the rebuild and zoom have finished.
            plotViewModel.Update_Hold = false;

        }

        #region InitializeAndControl
        
        //End Function flow of single point updating during online mode
        //Begin Function flow of Online Record Tab
        private void InitializeSensorItemTab() {
            // The two temperature items are added only when a load controller is present and
            // reports Ready. Their display, record and to-ground settings cannot be changed by the
            // user.
            if (loadConInfo != null) {
                if (loadConInfo.LoadConStatus == (uint)TorvevanLib.TorvevanProtocolLoadCon.LoadConStatus.Ready) {
                    OnlineRecordItemDataBind_t newRecordItem = new OnlineRecordItemDataBind_t(this);
                    newRecordItem.ItemName = "T_User"; newRecordItem.ItemUnit = "C";
                    newRecordItem.isDependent = false;
                    newRecordItem.IsDisplayEnabledChangeable = false;
                    newRecordItem.IsRecordEnabledChangeable = false;
                    newRecordItem.IsToGroundChangeable = false;
                    newRecordItem.ShowMaxMin = true;
                    newRecordItem.GridRounding = 10;
                    newRecordItem.recordItemType = OnlineRecord.RecordItemType.TEMPERATURE;
                    newRecordItem.SelectedColor = Color.FromArgb(0xff, 0x2b, 0x6f, 0xff);
                    // Links the item to the source that AddSensorDataToList samples on every live
                    // sample.
                    newRecordItem.DataPackageSource = LoadConStatus_Local.DP_TUser;
                    OnlineRecordSensorItemDataBind.Add(newRecordItem);

                    newRecordItem = new OnlineRecordItemDataBind_t(this);
                    newRecordItem.ItemName = "T_Core"; newRecordItem.ItemUnit = "C";
                    newRecordItem.isDependent = false;
                    newRecordItem.ShowMaxMin = true;
                    newRecordItem.GridRounding = 10;
                    newRecordItem.IsDisplayEnabledChangeable = false;
                    newRecordItem.IsRecordEnabledChangeable = false;
                    newRecordItem.IsToGroundChangeable = false;
                    newRecordItem.recordItemType = OnlineRecord.RecordItemType.TEMPERATURE;
                    newRecordItem.SelectedColor = Color.FromArgb(0xff, 0xff, 0x63, 0x00);
                    newRecordItem.DataPackageSource = LoadConStatus_Local.DP_TCore;
                    OnlineRecordSensorItemDataBind.Add(newRecordItem);
                }
            }
        }


        /// <summary>
        /// Updates max/min tracking for voltage, current, power and every sensor, then adds one
        /// point per displayed series. The series index advances only when a point is added, so
        /// points must arrive in the same order ReInitialize_Plot created the series.
        /// </summary>
        private void AddOnePointPlot(TorvevanLib.TorvevanProtocolMeterData.USBMeterData_t meterData, AuxiliaryData_t auxData, List<SensorDataPoint> sensorData) {
            int axisIndex = 0;
            if (OnlineRecordItemDataBind[FastRecordItemIndex.Voltage]  != null) {//checked. It's an null when new file is loaded and  a point is added
                OnlineRecordItemDataBind[FastRecordItemIndex.Voltage].maxMinStorage.EvaluateNewPoint(meterData.Voltage);
            }
            if (OnlineRecordItemDataBind[FastRecordItemIndex.Current] != null) {
                OnlineRecordItemDataBind[FastRecordItemIndex.Current].maxMinStorage.EvaluateNewPoint(meterData.Current);
            }
            // Power's global index minus the main-list count gives its position in the auxiliary
            // list. With four main items and Power at 4, this reads auxiliary item 0.
            if (OnlineRecordAuxItemDataBind[FastRecordItemIndex.Power - OnlineRecordItemDataBind.Count] != null) {
                OnlineRecordAuxItemDataBind[FastRecordItemIndex.Power - OnlineRecordItemDataBind.Count].maxMinStorage.EvaluateNewPoint(meterData.Power);
            }

            int sensor_index = 0;
            foreach (var sensorItem in OnlineRecordSensorItemDataBind) {
                // Each sensor's value comes from sensorData at the same position, so the sample
                // list must match the sensor list in length and order.
                if (OnlineRecordSensorItemDataBind[sensor_index]!=null) {
                    OnlineRecordSensorItemDataBind[sensor_index].maxMinStorage.EvaluateNewPoint(sensorData[sensor_index].value);
                }
                sensor_index++;
            }

            //Begin Add Points
            foreach (var i in ItemTarget) {
                double data = 0;
                // Values are chosen by global item index. Anything not matched here, including
                // sensor items in ItemTarget, is skipped, and sensors are plotted by the loop
                // below instead.
                if (i == FastRecordItemIndex.Voltage) {
                    data = meterData.Voltage;
                } else if (i == FastRecordItemIndex.Current) {
                    data = meterData.Current;
                } else if (i == FastRecordItemIndex.DP) data = meterData.VoltageDP;
                else if (i == FastRecordItemIndex.DM) data = meterData.VoltageDM;
                else if (i == FastRecordItemIndex.Power) {
                    data = meterData.Power;
                } else if (i == FastRecordItemIndex.Energy) data = auxData.ThisPointEnergy;
                else if (i == FastRecordItemIndex.Capacity) data = auxData.ThisPointCapacity;
                else {
                    continue;
                }
                // PacketTime is in microseconds, and the integer division gives whole milliseconds
                // for the X axis. For example, 1234567 becomes 1234.
                plotViewModel.AddDataPoint(new OxyPlot.DataPoint(meterData.PacketTime / 1000, data), axisIndex);
                axisIndex++;
            }
            sensor_index = 0;
            foreach (var eles in OnlineRecordSensorItemDataBind) {
                // Sensors are matched by their own DisplayEnabled flag, in list order, after the
                // main and auxiliary series.
                if (eles.DisplayEnabled) {
                    plotViewModel.AddDataPoint(new OxyPlot.DataPoint(meterData.PacketTime / 1000, sensorData[sensor_index].value), axisIndex);
                    axisIndex++;
                }
                sensor_index++;
            }
            // Called once per sample, after every displayed series has received its point for that
            // time.
            plotViewModel.FinishOneColumn();
            //End Add Points
        }

        #region OnlineRecordControl
        /// <summary>
        /// Sets up the fixed item layout of a live device: VBUS, IBUS, D+ and D- in the main list,
        /// then PBUS, Energy and Capacity in the auxiliary list, then any load-controller sensors.
        /// </summary>
        private void InitializeRecordComponentsForHardDevice() {
            OnlineRecordItemDataBind_IndexDict = new Dictionary<string, int>();
            OnlineRecordAuxItemDataBind_IndexDict = new Dictionary<string, int>();
            All_ORID = new ObservableCollection<ObservableCollection<OnlineRecordItemDataBind_t>> { OnlineRecordItemDataBind, OnlineRecordAuxItemDataBind, OnlineRecordSensorItemDataBind };

            // The three item tabs are filled while the flag is set, and it is cleared before the
            // index maps are added.
            PreventReInitializeSeries = true;
            InitializeRecordItemTab();
            InitializeAuxRecordItemTab();
            InitializeSensorItemTab();
            PreventReInitializeSeries = false;

            // These fixed positions are added to fresh dictionaries, so Add cannot meet a
            // duplicate key here.
            OnlineRecordItemDataBind_IndexDict.Add("VBUS", 0);
            OnlineRecordItemDataBind_IndexDict.Add("IBUS", 1);
            OnlineRecordItemDataBind_IndexDict.Add("D+", 2);
            OnlineRecordItemDataBind_IndexDict.Add("D-", 3);
            OnlineRecordAuxItemDataBind_IndexDict.Add("PBUS", 0);
            OnlineRecordAuxItemDataBind_IndexDict.Add("Energy", 1);
            OnlineRecordAuxItemDataBind_IndexDict.Add("Capacity", 2);
            // Runs after both index dictionaries are filled.
            EvaluateCommonIndex();

            // Starts a new sensor sample history for the live session.
            Sensor_Data = new List<List<SensorDataPoint>>();
        }
        #endregion OnlineRecordControl
        #region AddSample
        private void AddCurrentRealTimeUSBDataToPlot() {
            // Last throws on an empty list, so the auxiliary and sensor entries for this sample
            // must be appended before this is called.
            AddOnePointPlot(USBMeterData_RealTime, AuxiliaryData_List.Last(), Sensor_Data.Last());
        }

        private void AddCurrentMeterDataToList() {
            USB_Meter_Packet_List.Add(USBMeterData_RealTime);
        }

        private void AddAuxDataToList() {
            AuxiliaryData_t OneAuxiliaryData = new AuxiliaryData_t();
            // Stores the running totals from SummaryData as they stand at this sample.
            OneAuxiliaryData.ThisPointCapacity = (float)SummaryData.Capacity;
            OneAuxiliaryData.ThisPointEnergy = (float)SummaryData.Energy;
            OneAuxiliaryData.Power = USBMeterData_RealTime.Power;
            AuxiliaryData_List.Add(OneAuxiliaryData);
        }

        /// <summary>
        /// Takes one value per sensor item, in list order, from each item's linked source. This
        /// produces the per-sample list that AddOnePointPlot indexes by sensor position.
        /// </summary>
        private void AddSensorDataToList(ulong Time) {
            List<SensorDataPoint> list = new List<SensorDataPoint>();
            foreach (var sensor in OnlineRecordSensorItemDataBind) {
                list.Add(new SensorDataPoint() {
                    value = sensor.DataPackageSource.data
                });
            }
            Sensor_Data.Add(list);
        }
        #endregion
        #endregion

        /// <summary>
        /// Any edit re-enables the apply button. The null check lets the handler run even when the
        /// button reference is not set.
        /// </summary>
        private void GraphTitle_TB_TextChanged(object sender, TextChangedEventArgs e) {
            if (ApplyChartNameButton != null)
                ApplyChartNameButton.IsEnabled = true;
        }

        private void ApplyChartNameButton_Click(object sender, RoutedEventArgs e) {
            // Applying disables the button again until the next edit.
            if (ApplyChartNameButton != null && plotViewModel!=null) {
                ApplyChartNameButton.IsEnabled = false;
                plotViewModel.SetChartTitle(GraphTitle_TB.Text);
            }
        }

        private void GraphLegend_ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if(GraphLegend_ComboBox.SelectedItem!=null && plotViewModel != null) {
                // The combo box index is cast directly to the legend style, so item order in the
                // box must match the enum order.
                plotViewModel.Set_Legend_Style((PlotViewModel.LegendStyle)GraphLegend_ComboBox.SelectedIndex);
            }
        }

        /// <summary>
        /// The method is async void, so its awaits let another call start before it finishes. The
        /// entered flag drops such overlapping calls instead of running two transitions at once.
        /// </summary>
        async private void OnlineRecordAutoStartStop_Status_Machine() {
            //Begin Prevent Re-entered
            if (OnlineRecordAutoStartStop_Status_Machine_Entered) return;
            OnlineRecordAutoStartStop_Status_Machine_Entered = true;
            //End Prevent Re-entered
            switch (OnlineRecordStatus.OnlineRecordAutoStartStopStatus) {
                // The no-file and not-enabled states only update the label and clear the mask.
                // Nothing in this method moves out of them.
                case OnlineRecordAutoStartStopStatus_t.NO_FILE:
                    OnlineRecordStatus.OnlineRecordAutoStartStop_MaskRecord = false;
                    AutoStartStopStatusLabel.Content = MinoNia.Resources.MainPageText.AutoStartStopStatus_NoFileCreated;
                    break;
                case OnlineRecordAutoStartStopStatus_t.NOT_ENABLED:
                    OnlineRecordStatus.OnlineRecordAutoStartStop_MaskRecord = false;
                    AutoStartStopStatusLabel.Content = MinoNia.Resources.MainPageText.AutoStartStop_Status_None_Text;
                    break;
                case OnlineRecordAutoStartStopStatus_t.WAIT_FOR_STOP_CONDITION:
                    OnlineRecordStatus.OnlineRecordAutoStartStop_MaskRecord = false;
                    AutoStartStopStatusLabel.Content = MinoNia.Resources.MainPageText.AutoStartStop_Status_WaitForStopCondition_Text;
                    // Thresholds are in mA and compared in A, so a 50 mA threshold compares
                    // against 0.05. Dropping strictly below it starts the confirmation timer.
                    if (USBMeterData_RealTime.Current < OnlineRecordParam.RecordAutoStopThreshold_mA / 1e3) {
                        OnlineRecordStatus.FirstStopConditionReachedTime = DateTime.Now;
                        OnlineRecordStatus.OnlineRecordAutoStartStopStatus = OnlineRecordAutoStartStopStatus_t.WAIT_FOR_STOP_SURE_CONDITION;
                    }
                    break;
                case OnlineRecordAutoStartStopStatus_t.WAIT_FOR_START_CONDITION:
                    AutoStartStopStatusLabel.Content = MinoNia.Resources.MainPageText.AutoStartStop_Status_WaitForStartCondition_Text;
                    // Current at or above the start threshold starts recording. The start time is
                    // set before the timer is resumed, and the state is switched before the await.
                    if (USBMeterData_RealTime.Current >= OnlineRecordParam.RecordAutoStartThreshold_mA / 1e3) {
                        //Start The Record
                        OnlineRecordStartTime = DateTime.UtcNow;//This will make start time of record and time of first data tally.
                        OnlineRecordStatus.OnlineRecordAutoStartStopStatus = OnlineRecordAutoStartStopStatus_t.WAIT_FOR_STOP_CONDITION;
                        OnlineRecordStatus.OnlineRecordAutoStartStop_MaskRecord = false;
                        bool startSuccess = await TorvevanLib.TorvevanProtocolRecordTimer.RecordTimerCommand(protocolStack,
                            TorvevanLib.TorvevanProtocol.Request.RESUME_RECORD_TIMER);
                        if (!startSuccess) {
                            Xceed.Wpf.Toolkit.MessageBox.Show("触发记录失败:恢复定时器失败");
                        }
                    }
                    break;
                case OnlineRecordAutoStartStopStatus_t.WAIT_FOR_STOP_SURE_CONDITION:
                    AutoStartStopStatusLabel.Content = MinoNia.Resources.MainPageText.AutoStartStop_Status_WaitForStopConfirm_Text;
                    // Only current strictly above the threshold cancels the confirmation. A value
                    // exactly at the threshold keeps waiting, even though entering this state
                    // needed a value strictly below it.
                    if (USBMeterData_RealTime.Current > OnlineRecordParam.RecordAutoStopThreshold_mA / 1e3) {
                        OnlineRecordStatus.OnlineRecordAutoStartStopStatus = OnlineRecordAutoStartStopStatus_t.WAIT_FOR_STOP_CONDITION;
                    } else {
                        TimeSpan Interval = DateTime.Now - OnlineRecordStatus.FirstStopConditionReachedTime;
                        // With a 30-second confirm time, the record is stopped once current has
                        // stayed at or below the threshold for 30 seconds since it first dropped.
                        if (Interval >= new TimeSpan(0, 0, OnlineRecordParam.RecordAutoStopMakeSureTime_Sec)) {
                            //Record is about to end;
                            OnlineRecordStatus.OnlineRecordAutoStartStop_MaskRecord = true;
                            await OR_GenerateStop();
                            OnlineRecordStatus.OnlineRecordAutoStartStopStatus = OnlineRecordAutoStartStopStatus_t.STOP_SURE;

                        }
                    }
                    break;
                case OnlineRecordAutoStartStopStatus_t.STOP_SURE:
                    AutoStartStopStatusLabel.Content = MinoNia.Resources.MainPageText.AutoStartStop_Status_AutoStopped_Text;
                    break;
                case OnlineRecordAutoStartStopStatus_t.MANUAL_STOP:
                    AutoStartStopStatusLabel.Content = MinoNia.Resources.MainPageText.AutoStartStop_Status_ManuallyStopped_Text;
                    break;
            }
            // Cleared on every path through the switch, including after the awaits, so the next
            // call is accepted.
            OnlineRecordAutoStartStop_Status_Machine_Entered = false;
        }

        /// <summary>
        /// Formats an X value in milliseconds. For 90061001 this gives mtime_s 90061: Days 1, Hours
        /// 25 % 24 = 1, Minutes 1501 % 60 = 1, Seconds 1 and Millisecond 1, which print as "Day1",
        /// "01:01:01" and "0001ms".
        /// </summary>
        private string TimeAxis_Formatter(double d) {
            // The cast applies before the division, so d is truncated to whole milliseconds and
            // then divided as an integer.
            ulong mtime_s = (ulong)d/1000;
            ulong Days = mtime_s / 86400;
            ulong Hours = (mtime_s / 3600)%24;
            ulong Minutes = (mtime_s / 60)%60;
            ulong Seconds = mtime_s % 60;
            ulong Millisecond = ((ulong)d % 1000);
            if(Days!=0) {
                return string.Format("Day{0}\r\n{1:00}:{2:00}:{3:00}\r\n{4:0000}ms", Days, Hours, Minutes,Seconds,Millisecond);
            } else {
                // Under one day the milliseconds are not padded. For 65250 this gives "00:01:05"
                // and ".250ms", while 5 ms would show as ".5ms".
                return string.Format("{0:00}:{1:00}:{2:00}\r\n.{3}ms", Hours, Minutes, Seconds, Millisecond);
            }
        }
    }
}
