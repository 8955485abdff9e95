/*
 * Keeps a full-resolution copy of each plotted series and a thinned copy that the OxyPlot model
 * actually draws. A 20 ms dispatcher timer redraws only when new points arrived or the X axis was
 * zoomed or panned, and in static mode it copies every drawSkip-th sample of the visible window.
 * Setup order matters: add axes with the X axis first, register series with AddLineSerial, then
 * call InvalidateParamEdit to create drawn series and min/max slots and hook axis events before
 * any data is added.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Collections.Generic;
using Oxy = OxyPlot;
using Winthreading = System.Windows.Threading;
using Axes = OxyPlot.Axes;
using System;

namespace MinoNia.ViewModels
{
    public class OSC_PlotViewModel
    {
        /// <summary>
        /// Holds only the thinned series created in InvalidateParamEdit; the full series are never
        /// added to it.
        /// </summary>
        public PlotModel SimplePlotModel { get; set; }

        /// <summary>
        /// FullLineSerials and DrawSerials are index-aligned, so index i in one matches index i in
        /// the other.
        /// </summary>
        private List<LineSeries> FullLineSerials = new List<LineSeries>();
        private List<LineSeries> DrawSerials = new List<LineSeries>();
        private List<bool> SerialForceToZero = new List<bool>();

        public OSC_PlotViewModel()
        {
            // The tick runs on the dispatcher thread that built this object, so PlotViewRoutine
            // and the plot model share that thread.
            Winthreading.DispatcherTimer _dt = new Winthreading.DispatcherTimer();
            _dt.Tick += new EventHandler(PlotViewRoutine);
            _dt.Interval = new TimeSpan(0, 0, 0, 0, 20);

            SimplePlotModel = new PlotModel();
            SimplePlotModel.TextColor = OxyColor.FromArgb(255, 255, 255, 255);
            SimplePlotModel.LegendTextColor = OxyColor.FromArgb(255, 255, 255, 255);
            SimplePlotModel.LegendBackground = OxyColor.FromArgb(128, 0, 0, 0);
            SimplePlotModel.PlotAreaBorderColor = OxyColor.FromArgb(255, 80, 80, 80);
            _dt.Start();
        }

        /// <summary>
        /// While this is true the timer routine draws nothing, and Set_Not_Changing_Context clears
        /// it.
        /// </summary>
        private bool PlotDynamic = true;
        private uint SampleRate_ms = 1;
        void PlotViewRoutine(object sender, EventArgs e)
        {
            // PointsChanged and ZoomChanged are the only triggers, so an idle tick returns without
            // touching the plot.
            if (PointsChanged || (ZoomChanged && SimplePlotModel.Axes.Count!=0))
            {
                if (PlotDynamic)
                {
                }
                else
                {
                    //靜態檢視顯示局部
                    double limitLeft = SimplePlotModel.Axes[0].ActualMinimum;
                    // The right edge is clamped to the newest data time so the view span never
                    // counts time with no samples.
                    double limitRight = SimplePlotModel.Axes[0].ActualMaximum > TimeMax ? TimeMax : SimplePlotModel.Axes[0].ActualMaximum;
                    double TimeOrigin = TimeMin;
                    double TimeLimit = TimeMax;
                    double ViewRange_ms = limitRight - limitLeft;
                    double ActualRange_ms = TimeLimit - TimeOrigin;
                    // PpsNow scales the total point count by the visible fraction: 100000 points
                    // with 2000 ms visible out of 10000 ms gives 20000.
                    double PpsNow = PointCount * ViewRange_ms / ActualRange_ms;
                    // The cast happens before the division, so 20000 gives a step of 20 and
                    // anything under 1000 falls to 0 and is raised to 1.
                    int drawSkip = (int)PpsNow / 1000;
                    drawSkip = drawSkip < 1 ? 1 : drawSkip;
                    #region 清除繪圖區以及數值初始化
                    for (int i = 0; i < FullLineSerials.Count; i++)
                    {
                        DrawSerials[i].Points.Clear();
                    }
                    double ptr = 0;
                    if (FullLineSerials.Count > 0)
                        ptr = FullLineSerials[0].Points.FindIndex(x => x.X > limitLeft);
                    #endregion
                    #region 使用[剃除演算法]進行局部數據減低繪圖負擔
                    double cursor = ptr;
                    // The bound turns the millisecond span into a sample count at the sample rate.
                    while (cursor < (ptr + ViewRange_ms / SampleRate_ms))
                    {
                        // An index past the end of any full series throws and the catch ends the
                        // copy, leaving any points already added in that pass.
                        try
                        {
                            for (int i = 0; i < FullLineSerials.Count; i++)
                            {
                                DrawSerials[i].Points.Add(FullLineSerials[i].Points[(int)cursor]);
                            }
                        }
                        catch (Exception)
                        {
                            break; //資料完小於指定的範圍了
                        }
                        // With a 1 ms sample rate, a 2000 ms view and a step of 20, the loop
                        // copies about 100 points per series.
                        cursor += drawSkip;
                    }
                    #endregion
                    SimplePlotModel.InvalidatePlot(true);
                    // Clearing both flags makes later ticks skip until new data or another zoom or
                    // pan arrives.
                    PointsChanged = false;
                    ZoomChanged = false;
                }
            }
        }

        /// <summary>
        /// Both flags start true so the first tick in static mode draws.
        /// </summary>
        private bool ZoomChanged = true;
        private bool PointsChanged = true;
        private double TimeMax = 0;
        private double TimeMin = 0;
        private int PointCount = 0;
        /// <summary>
        /// Each list gets one slot per series in InvalidateParamEdit, starting at the opposite
        /// extreme so the first value replaces it.
        /// </summary>
        private List<double> MaxValues = new List<double>();
        private List<double> MinValues = new List<double>();
        /// <summary>
        /// Subscribed only to axis 0, the X axis, in InvalidateParamEdit.
        /// </summary>
        void HandleAxisChanged(object sender, OxyPlot.Axes.AxisChangedEventArgs e)
        {
            switch (e.ChangeType)
            {
                case Axes.AxisChangeTypes.Reset:
                    return;
                // Zoom and pan force a re-thin; reset leaves the drawn subset as is.
                case Axes.AxisChangeTypes.Zoom:
                case Axes.AxisChangeTypes.Pan:
                    break;
                default:
                    return;
            }
            ZoomChanged = true;
        }

        /// <summary>
        /// 加入一個電壓及電流的數據點，兩者共享同一個時間軸
        /// </summary>
        /// <param name="voltage">電壓資料點</param>
        /// <param name="current">電流資料點</param>
        public void AddVoltageCurrentPair(DataPoint voltage, DataPoint current)
        {
            PointsChanged = true;

            TimeMax = voltage.X; //最大時間設定
            if (voltage.X < TimeMin)
                TimeMin = voltage.X;
            PointCount++;

            if (voltage.Y > MaxValues[0])
                MaxValues[0] = voltage.Y;
            if (voltage.Y < MinValues[0])
                MinValues[0] = voltage.Y;
            if (current.Y > MaxValues[1])
                MaxValues[1] = current.Y;
            if (current.Y < MinValues[1])
                MinValues[1] = current.Y;

            //兩者共享同一個時間軸
            FullLineSerials[0].Points.Add(voltage);
            FullLineSerials[1].Points.Add(current);
        }

        /// <summary>
        /// 加入一組數據點，本方法不會對現有的數據點造成影響
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="ser_num"></param>
        public void AddDataPoint(DataPoint dp, int ser_num)
        {
            PointsChanged = true;
            //確認時間軸大小正確性
            if (dp.X > TimeMax)
                TimeMax = dp.X;
            if (dp.X < TimeMin)
                TimeMin = dp.X;
            if (dp.Y > MaxValues[ser_num])
                MaxValues[ser_num] = dp.Y;
            if (dp.Y < MinValues[ser_num])
                MinValues[ser_num] = dp.Y;
            FullLineSerials[ser_num].Points.Add(dp);
        }

        /// <summary>
        /// 當要共享X軸時，每一組加完資料後，必須呼叫本功能確認該組資料已結束
        /// </summary>
        public void FinishOneColumn()
        {
            // PointCount counts shared X positions, not total points, which is what the drawSkip
            // calculation expects.
            PointCount++;
        }

        public void AddAxis(LinearAxis axis)
        {
            SimplePlotModel.Axes.Add(axis);
        }

        public void SetSampleRateMs(ushort ms)
        {
            SampleRate_ms = ms;
        }

        /// <summary>
        /// Min/max slots are cleared with the axes, so InvalidateParamEdit must run again before
        /// data is added.
        /// </summary>
        public void CleanAxis()
        {
            SimplePlotModel.Axes.Clear();
            MaxValues.Clear();
            MinValues.Clear();
        }

        public void AddLineSerial(LineSeries l, bool serialForceToZero)
        {
            FullLineSerials.Add(l);
            // SerialForceToZero is kept index-aligned with FullLineSerials.
            SerialForceToZero.Add(serialForceToZero);
        }

        public void InvalidateParamEdit() //完整配置數據通道
        {
            //本次參數改變，所以所有的參數都要重新初始化配置
            foreach (LineSeries l1 in FullLineSerials)
            {
                // Each drawn copy takes the full series' colour, axis keys, title and tracker
                // format but a fixed stroke thickness of 1.
                LineSeries lnew = new LineSeries
                {
                    Color = l1.Color,
                    XAxisKey = l1.XAxisKey,
                    YAxisKey = l1.YAxisKey,
                    Title = l1.Title,
                    TrackerFormatString = l1.TrackerFormatString,
                    StrokeThickness = 1
                };
                // DrawSerials is appended to, not rebuilt, so CleanLineSerial is needed before
                // reconfiguring or the lists lose alignment.
                DrawSerials.Add(lnew);
                SimplePlotModel.Series.Add(lnew);
                MinValues.Add(double.MaxValue);
                MaxValues.Add(double.MinValue);
            }
            // Requires at least one axis already added, since axis 0 is read here.
            SimplePlotModel.Axes[0].AxisChanged += HandleAxisChanged;
            SimplePlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// 清除所有數據序列
        /// </summary>
        public void CleanLineSerial()
        {
            FullLineSerials.Clear();
            DrawSerials.Clear();
            SimplePlotModel.Series.Clear();
            SerialForceToZero.Clear();
        }

        /// <summary>
        /// Series and settings stay; only points and time bounds reset.
        /// </summary>
        public void CleanData()
        {
            PointsChanged = true;
            for (int i = 0; i < FullLineSerials.Count; i++)
            {
                FullLineSerials[i].Points.Clear();
                DrawSerials[i].Points.Clear();
            }
            // The reversed extremes make the first added point set both TimeMin and TimeMax.
            TimeMin = double.MaxValue;
            TimeMax = double.MinValue;
            PointCount = 0;
            if (SimplePlotModel.Axes.Count != 0)
            {
                // The X axis returns to a fixed 0 to 100 range when data is cleared.
                SimplePlotModel.Axes[0].Maximum = 100;
                SimplePlotModel.Axes[0].Minimum = 0;
            }
        }

        /// <summary>
        /// Assumes axis i+1 is the Y axis of series i, so there must be one more axis than there
        /// are series.
        /// </summary>
        public void Set_Changing_Context()
        {
            SimplePlotModel.Axes[0].IsZoomEnabled = false;
            SimplePlotModel.Axes[0].IsPanEnabled = false;
            for(int i = 0; i < FullLineSerials.Count; i++)
            {
                SimplePlotModel.Axes[i+1].IsZoomEnabled = false;
            }
            PlotDynamic = true;
        }

        /// <summary>
        /// Re-enables zoom and pan on the X axis only while axis 1 stays fixed, and switches the
        /// timer routine to static thinning.
        /// </summary>
        public void Set_Not_Changing_Context()
        {
            SimplePlotModel.Axes[0].IsZoomEnabled = true;
            SimplePlotModel.Axes[0].IsPanEnabled = true;
            SimplePlotModel.Axes[1].IsZoomEnabled = false;
            SimplePlotModel.Axes[1].IsPanEnabled = false;
            PlotDynamic = false;
        }
    }
}
