/*
 * Keeps every incoming data point for a set of line series and, on a 200 ms dispatcher timer,
 * copies a thinned subset into parallel draw series that the OxyPlot model actually shows,
 * rescaling one value axis per series. Callers add axes (time axis first, then one per series) and
 * full series, then call InvalidateParamEdit to create the draw series and seed the per-series
 * min/max trackers before feeding points through AddDataPoint and FinishOneColumn. Change flags
 * are set when points are added or cleared, on time-axis zoom or pan, and on mode switches, and
 * they gate each redraw; Update_Hold suppresses it. A second class converts marshalable structures
 * to and from byte arrays.
 */
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TorvevanLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace MinoNia
{
    public class PlotViewModel
    {
        MainPage mainPage;
        /// <summary>
        /// Set_Legend_Style uses these to pick the legend background opacity, or to hide the legend
        /// with None.
        /// </summary>
        public enum LegendStyle
        {
            Default,
            Shallow,
            Transparent,
            None
        }
        /// <summary>
        /// Axes is indexed by position: index 0 is the time axis and index ser+1 is the value axis
        /// of series ser.
        /// </summary>
        public PlotModel SimplePlotModel { get; set; }

        /// <summary>
        /// Hooked to the time axis TransformChanged in AddLineSerial; it has no body, so those
        /// events change nothing.
        /// </summary>
        private void OnXAxisChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Full line serials has all the points, which gets added.
        /// While the draw serials contains the downsampled points to draw on the display.
        /// </summary>
        List<LineSeries> FullLineSerials = new List<LineSeries>();
        /// <summary>
        /// Per-series rounding unit for the value-axis bounds, where 0 turns rounding off; parallel
        /// to FullLineSerials by index.
        /// </summary>
        List<float> FullLineSerials_ScaleRounding = new List<float>();
        /// <summary>
        /// Built by InvalidateParamEdit, one per full series at the same index; these copies, not
        /// the full series, are in the plot model's Series.
        /// </summary>
        List<LineSeries> DrawSerials = new List<LineSeries>();
        List<float> DrawSerials_ScaleRounding = new List<float>();
        /// <summary>
        /// When true, the series' value axis starts at 0 instead of its rounded minimum.
        /// </summary>
        List<bool> SerialForceToZero = new List<bool>();

        /// <summary>
        /// Right edge of the time axis in dynamic mode; it grows by a quarter, in integer
        /// arithmetic, once the data reaches it.
        /// </summary>
        int dynamic_mode_lst_transformed_xMax = 10;                 // dxMax
        double dynamic_mode_displayedCount = 10;                    // Displayed count difference between the full and the draw
        /// <summary>
        /// Index stride used when copying full points into draw series in dynamic mode; it is
        /// recomputed only when the time axis grows.
        /// </summary>
        double dynamic_mode_step = 1;                        // dstep
        /// <summary>
        /// Added to the dynamic copy loop's bound; it is reset to 0 when the axis grows and set to
        /// the axis right edge after each dynamic redraw.
        /// </summary>
        double dynamic_mode_lst_time = 0;                           // lst

        /// <summary>
        /// Selects the routine's branch: true for the auto-growing time axis, false to follow the
        /// user's zoom and pan.
        /// </summary>
        bool PlotDynamic = true;
        /// <summary>
        /// Read only when the dynamic time axis grows, to derive the displayed count.
        /// </summary>
        uint SampleRate_ms = 1;

        public bool Update_Hold = true;                             // Set this variable to true will prevent the PlotViewRoutine update the plot screen.
                                                                    // Note that points might be added through AddDataPoint(), but won't be drawn.
        bool PlotViewRoutineEntered = false;
        /// <summary>
        /// Each of these four flags requests a redraw, and the routine clears all of them before
        /// redrawing. Zoom, pan and points start true, so the first unheld tick draws.
        /// </summary>
        bool ZoomChanged = true;
        bool Panned = true;
        bool PointsChanged = true;
        bool ModeChanged = false;

        /// <summary>
        /// Set to the X of the most recent point in AddDataPoint, so it is the largest X only when
        /// points arrive in ascending X order.
        /// </summary>
        double TimeMax = 0;                                         // The max time
        /// <summary>
        /// Counts FinishOneColumn calls; the viewport branch uses it to estimate how many points
        /// fall inside the visible time range.
        /// </summary>
        int PointCount = 0;

        public PlotViewModel(MainPage main)
        {
            // DispatcherTimer ticks on the dispatcher of the thread that constructs this model, so
            // PlotViewRoutine and its flags run on that thread.
            System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Tick += PlotViewRoutine;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);

            mainPage = main;

            // White text, and a half-transparent black legend background that matches
            // LegendStyle.Default.
            this.SimplePlotModel = new PlotModel();
            this.SimplePlotModel.TextColor = OxyColor.FromArgb(255, 255, 255, 255);
            this.SimplePlotModel.LegendTextColor = OxyColor.FromArgb(255, 255, 255, 255);
            SimplePlotModel.LegendBackground = OxyColor.FromArgb(128, 0, 0, 0);
            SimplePlotModel.PlotAreaBorderColor = OxyColor.FromArgb(128, 80, 80, 80);
            dispatcherTimer.Start();
        }

        public void SetProperTimeScale()
        {
            // Zooms the time axis to cover 0 through the latest point's X.
            this.SimplePlotModel.Axes[0].Zoom(0, this.TimeMax);
        }


        // Listening to the update and zoom events.
        // https://github.com/oxyplot/oxyplot/blob/master/Source/OxyPlot/Axes/AxisChangedEventArgs.cs
        List<double> MaxValues = new List<double>();
        /// <summary>
        /// Per-series extreme Y values, seeded by InvalidateParamEdit and widened by AddDataPoint;
        /// the routine turns them into value-axis bounds.
        /// </summary>
        List<double> MinValues = new List<double>();

        /// <summary>
        /// 1. Every time we add a new point, call for redraw
        /// 2. If statement waits for the user to select a change.
        /// </summary>
        private void PlotViewRoutine(object sender, EventArgs e)
        {
            if (PlotViewRoutineEntered)
                return;
            PlotViewRoutineEntered = true;
            // Redraws only when something changed and updates are not held. The flags are cleared
            // before the work, so a flag set after this point requests the next redraw.
            if ((PointsChanged || ZoomChanged || Panned || ModeChanged) && (!Update_Hold))
            {
                PointsChanged = false;
                Panned = false;
                ZoomChanged = false;
                ModeChanged = false;
                if (PlotDynamic)
                {
                    // Growth step: 10 becomes 12 (10*5/4 in integer arithmetic) and 12 becomes 15.
                    // If the data jumped further, for example TimeMax 40.2 against an edge of 12,
                    // the edge becomes Ceiling(40.2) = 41.
                    if (TimeMax >= dynamic_mode_lst_transformed_xMax)
                    {
                        dynamic_mode_lst_transformed_xMax = dynamic_mode_lst_transformed_xMax * 5 / 4;
                        if (dynamic_mode_lst_transformed_xMax <= TimeMax)
                            dynamic_mode_lst_transformed_xMax = (int)Math.Ceiling(TimeMax);

                        // The displayed count is the edge divided by the sample rate in integer
                        // arithmetic, and the stride keeps about 2000 copied points: 41000/1 gives
                        // 41000, and 41000/2000 gives a stride of 20. A count under 2000 floors to
                        // 0 and is raised to 1.
                        dynamic_mode_displayedCount = dynamic_mode_lst_transformed_xMax / SampleRate_ms;
                        dynamic_mode_step = (int)dynamic_mode_displayedCount / 2000;
                        dynamic_mode_step = dynamic_mode_step < 1 ? 1 : dynamic_mode_step;
                        // With lst back at 0 and the draw series cleared, the copy below rebuilds
                        // from index 0 under the new stride.
                        dynamic_mode_lst_time = 0;
                        for (int ser = 0; ser < FullLineSerials.Count; ser++)
                        {
                            DrawSerials[ser].Points.Clear();
                        }
                    }

                    // The draw series are cleared on every dynamic redraw, not just on growth, and
                    // the copy loop always restarts at index 0.
                    for (int ser = 0; ser < FullLineSerials.Count; ser++)
                    {
                        DrawSerials[ser].Points.Clear();
                    }

                    double timeMin = 0;
                    double timeMax = this.dynamic_mode_lst_transformed_xMax;
                    double timeDataMin = 0;
                    double timeDataMax = TimeMax;
                    double timeResolution = timeMax - timeMin;
                    double dataTimeResolution = timeDataMax - timeDataMin;

                    double index = 0;
                    if (FullLineSerials.Count > 0)
                        index = FullLineSerials[0].Points.FindIndex(x => x.X > timeMin);
                    List<double> minAxisValues = new List<double>();
                    List<double> maxAxisValues = new List<double>();
                    int t;
                    t = 0;
                    // The upper bound rounds to the next multiple above the maximum, even when the
                    // maximum is already a multiple. With rounding 2, max 7.3 gives ((int)3.65 +
                    // 1) * 2 = 8 and max 8 gives 10. The cast truncates toward zero, so max -3
                    // gives ((int)-1.5 + 1) * 2 = 0.
                    foreach (double maxValue in MaxValues)
                    {
                        // Round up to (int) (max / roundings) * roundings + roundings, when roundings != 0
                        if (FullLineSerials_ScaleRounding[t] != 0)
                            maxAxisValues.Add((((int)(maxValue / FullLineSerials_ScaleRounding[t])) + 1) * FullLineSerials_ScaleRounding[t]);
                        else
                            maxAxisValues.Add(maxValue);
                        t++;
                    }
                    t = 0;
                    // The lower bound floors to a multiple: min -3.1 with rounding 2 gives
                    // Floor(-1.55) * 2 = -4. The index t relies on MinValues and the rounding list
                    // being parallel.
                    foreach (double minValue in MinValues)
                    {
                        // Round down to the (int) (min / roundings)
                        if (FullLineSerials_ScaleRounding[t] != 0)
                            minAxisValues.Add((int)Math.Floor(minValue / FullLineSerials_ScaleRounding[t]) * FullLineSerials_ScaleRounding[t]);
                        else
                            minAxisValues.Add(minValue);
                        t++;
                    }
                    for (int ser = 0; ser < FullLineSerials.Count; ser++)
                    {
                        // The test reads series 0's point count for every series, so a forced
                        // series gets a floor of 0 as soon as any point reaches series 0.
                        if (SerialForceToZero[ser] && FullLineSerials[0].Points.Count != 0)
                        {
                            minAxisValues[ser] = 0;
                        }
                    }
                    t = 0;
                    foreach (double _ in MinValues)
                    {
                        // A flat range, such as a constant signal with no rounding, would give a
                        // zero-height axis and a MajorStep of 0, so the top is raised 1e-6 above
                        // the bottom.
                        if (minAxisValues[t] == maxAxisValues[t])
                            maxAxisValues[t] = minAxisValues[t] + 0.000001;
                        t++;
                    }
                    // The time axis spans 0 to the dynamic edge and ignores user zoom, which
                    // Set_Changing_Context turns off in this mode.
                    SimplePlotModel.Axes[0].Minimum = timeMin;
                    SimplePlotModel.Axes[0].Maximum = timeMax;
                    for (int ser = 0; ser < FullLineSerials.Count; ser++)
                    {
                        // Setting the absolute limits equal to the view limits keeps the value
                        // axis from zooming or panning past the data range. The axis gets five
                        // major divisions, with minor ticks on the same step.
                        SimplePlotModel.Axes[ser + 1].AbsoluteMaximum = maxAxisValues[ser];
                        SimplePlotModel.Axes[ser + 1].AbsoluteMinimum = minAxisValues[ser];
                        SimplePlotModel.Axes[ser + 1].Maximum = maxAxisValues[ser];
                        SimplePlotModel.Axes[ser + 1].Minimum = minAxisValues[ser];

                        SimplePlotModel.Axes[ser + 1].MajorStep = (maxAxisValues[ser] - minAxisValues[ser]) / 5;
                        SimplePlotModel.Axes[ser + 1].MinorStep = SimplePlotModel.Axes[ser + 1].MajorStep;
                    }


                    // Copies every dynamic_mode_step-th point of each full series. The bound adds
                    // the data's time span to lst and is compared with point indices. The copy
                    // ends when an index passes the end of a full series, which throws and is
                    // caught by the break.
                    double plotIteration = 0;
                    while (plotIteration < dynamic_mode_lst_time + dataTimeResolution)
                    {
                        try
                        {
                            for (int ser = 0; ser < FullLineSerials.Count; ser++)
                            {
                                DrawSerials[ser].Points.Add(FullLineSerials[ser].Points[(int)plotIteration]);
                            }
                        }
                        catch (Exception ex)
                        {
                            break;
                        }
                        plotIteration += dynamic_mode_step;
                    }
                    // Remembers the edge; the next dynamic redraw widens the loop bound by it.
                    dynamic_mode_lst_time = timeMax;

                    // false redraws from the current series points without asking OxyPlot to
                    // refresh bound data.
                    this.SimplePlotModel.InvalidatePlot(false);
                }
                else
                {
                    // Viewport mode: the visible range comes from the time axis after user zoom or
                    // pan, with its right end clipped to the latest point's X.
                    double timeMin = SimplePlotModel.Axes[0].ActualMinimum;
                    double timeMax = SimplePlotModel.Axes[0].ActualMaximum > TimeMax ? TimeMax : SimplePlotModel.Axes[0].ActualMaximum;
                    double timeDataMin = 0;
                    double timeDataMax = TimeMax;
                    double timeResolution = timeMax - timeMin;
                    double dataTimeResolution = timeDataMax - timeDataMin;
                    // Estimates the points inside the view, assuming they spread evenly over
                    // 0..TimeMax. For example, 10000 columns with 25 of 100 time units visible
                    // gives 2500 and a stride of 2500/2000 = 1. The full 100 units with 100000
                    // columns gives a stride of 50.
                    double StepDouble = this.PointCount * (timeMax - timeMin) / (timeDataMax - timeDataMin);

                    int step = (int)StepDouble / 2000;                                                  // Browsing it in about 2000 steps
                    step = step < 1 ? 1 : step;                                                         // In case of can't even display 2000 points, browse it thoughly.

                    for (int ser = 0; ser < FullLineSerials.Count; ser++)
                    {
                        DrawSerials[ser].Points.Clear();
                    }

                    // Start point
                    double index = 0;
                    // Finds the first point of series 0 to the right of the view's left edge, and
                    // that index is used for every series. FindIndex gives -1 when no point
                    // qualifies; the first read in the copy loop then throws and leaves the draw
                    // series empty.
                    if (FullLineSerials.Count>0)
                        index = FullLineSerials[0].Points.FindIndex(x => x.X > timeMin);

                    List<double> minAxisValues = new List<double>() ;
                    List<double> maxAxisValues =new List<double>();
                    int t;
                    t=0;
                    foreach (double maxValue in MaxValues)
                    {
                        // Round up to (int) (max / roundings) * roundings + roundings, when roundings!=0
                        if (FullLineSerials_ScaleRounding[t]!=0)
                            maxAxisValues.Add((((int)(maxValue / FullLineSerials_ScaleRounding[t])) + 1) * FullLineSerials_ScaleRounding[t]);
                        else
                            maxAxisValues.Add(maxValue);
                        t++;
                    }
                    t = 0;
                    foreach (double minValue in MinValues)
                    {
                        // Round down to the (int) (min / roundings)
                        if (FullLineSerials_ScaleRounding[t]!=0)
                            minAxisValues.Add((int)Math.Floor(minValue / FullLineSerials_ScaleRounding[t]) * FullLineSerials_ScaleRounding[t]);
                        else
                            minAxisValues.Add(minValue);
                        t++;
                    }
                    for (int ser = 0; ser < FullLineSerials.Count; ser++)
                    {
                        // The forced zero comes before the equal-range check, so that check also
                        // covers a forced-zero series.
                        if (SerialForceToZero[ser] && FullLineSerials[0].Points.Count != 0)
                        {
                            minAxisValues[ser] = 0;
                        }
                    }
                    t = 0;
                    foreach (double _ in MinValues)
                    {
                        if (minAxisValues[t] == maxAxisValues[t])
                            maxAxisValues[t] = minAxisValues[t] + 0.000001;
                        t++;
                    }                    
                    for (int ser = 0; ser < FullLineSerials.Count; ser++)
                    {
                        SimplePlotModel.Axes[ser + 1].AbsoluteMaximum = maxAxisValues[ser];
                        SimplePlotModel.Axes[ser + 1].AbsoluteMinimum = minAxisValues[ser];
                        SimplePlotModel.Axes[ser + 1].Maximum = maxAxisValues[ser];
                        SimplePlotModel.Axes[ser + 1].Minimum = minAxisValues[ser];

                        SimplePlotModel.Axes[ser + 1].MajorStep = (maxAxisValues[ser] - minAxisValues[ser]) / 5;
                        SimplePlotModel.Axes[ser + 1].MinorStep = SimplePlotModel.Axes[ser + 1].MajorStep;
                    }

                    // Walks StepDouble points from the start index by the stride. An index past
                    // the end of any full series throws and ends the copy, so a series shorter
                    // than series 0 also cuts the others short.
                    for (double i = index; i < index + StepDouble; i += step)
                    {
                        try
                        {
                            for (int ser = 0; ser < FullLineSerials.Count; ser++)
                            {
                                DrawSerials[ser].Points.Add(FullLineSerials[ser].Points[(int)i]);
                            }
                        }
                        catch (Exception ex)
                        {
                            break;
                        }
                    }

                    this.SimplePlotModel.InvalidatePlot(false);
                }
            }

            PlotViewRoutineEntered = false;
            return;
        }

        private void HandleAxisChanged(object sender, AxisChangedEventArgs e)
        {
            // Zoom and pan on the time axis request a redraw; Reset and other change types leave
            // the flags alone.
            switch (e.ChangeType)
            {
                case AxisChangeTypes.Zoom:
                    this.ZoomChanged = true;
                    break;
                case AxisChangeTypes.Pan:
                    this.Panned = true;
                    break;
                case AxisChangeTypes.Reset:
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Needs InvalidateParamEdit to have seeded MinValues and MaxValues for ser_num, or the
        /// index reads throw. This only records the point; drawing waits for the next unheld timer
        /// tick.
        /// </summary>
        public void AddDataPoint(DataPoint dp, int ser_num)
        {
            PointsChanged = true;
            TimeMax = dp.X;
            if (dp.Y > MaxValues[ser_num])
                MaxValues[ser_num] = dp.Y;
            if (dp.Y < MinValues[ser_num])
                MinValues[ser_num] = dp.Y;
            FullLineSerials[ser_num].Points.Add(dp);
        }

        /// <summary>
        /// Call once per sample row across all series; the count feeds the viewport branch's point
        /// estimate.
        /// </summary>
        public void FinishOneColumn()
        {
            PointCount += 1;
        }

        /// <summary>
        /// The first axis added becomes index 0, the time axis; later axes are read as value axes
        /// by series position.
        /// </summary>
        public void AddAxis(LinearAxis axis)
        {
            SimplePlotModel.Axes.Add(axis);
        }
            
        /// <summary>
        /// Takes effect the next time the dynamic time axis grows, since only that step reads it.
        /// </summary>
        public void SetSampleRateMs(UInt16 ms)
        {
            this.SampleRate_ms = ms;
        }
        /// <summary>
        /// Also drops the min/max trackers, which InvalidateParamEdit seeds again.
        /// </summary>
        public void CleanAxis()
        {
            this.SimplePlotModel.Axes.Clear();
            this.MaxValues.Clear();
            this.MinValues.Clear();
        }

        /// <summary>
        /// The three lists appended here stay parallel by index. The series itself is not added to
        /// the plot model, which shows only the draw copies.
        /// </summary>
        public void AddLineSerial(LineSeries l,bool serialForceToZero,float rounding)
        {
            FullLineSerials.Add(l);
            SerialForceToZero.Add(serialForceToZero);
            FullLineSerials_ScaleRounding.Add(rounding);

            if (this.SimplePlotModel.Axes.Count!=0)
            {
                this.SimplePlotModel.Axes[0].TransformChanged += OnXAxisChanged;
            }            
        }

        /// <summary>
        /// Must come after AddAxis and AddLineSerial, since it needs Axes[0]. It appends one draw
        /// series and one min/max seed per full series, so entries left from an earlier call shift
        /// the indices unless CleanLineSerial and CleanAxis ran first.
        /// </summary>
        public void InvalidateParamEdit()
        {
            foreach (var ser in this.FullLineSerials)
            {
                var draw_ser = new LineSeries { Color = ser.Color };
                draw_ser.XAxisKey = ser.XAxisKey;
                draw_ser.YAxisKey = ser.YAxisKey;
                draw_ser.Title = ser.Title;
                draw_ser.TrackerFormatString = ser.TrackerFormatString;
                draw_ser.StrokeThickness = 1;
                // A null interpolation draws straight segments between the thinned points.
                draw_ser.InterpolationAlgorithm = null;

                this.DrawSerials.Add(draw_ser);
                this.SimplePlotModel.Series.Add(draw_ser);
                // The seeds are inverted extremes (double.MinValue is the most negative double),
                // so the first point of a series replaces both.
                MinValues.Add(double.MaxValue);
                MaxValues.Add(double.MinValue);
            }
            // Links zoom and pan of the time axis to the redraw flags.
            this.SimplePlotModel.Axes[0].AxisChanged += this.HandleAxisChanged;
        }

        /// <summary>
        /// Leaves MinValues, MaxValues and the axes in place; CleanAxis clears those.
        /// </summary>
        public void CleanLineSerial()
        {
            this.FullLineSerials.Clear();
            this.DrawSerials.Clear();
            this.SimplePlotModel.Series.Clear();
            this.SerialForceToZero.Clear();
            this.FullLineSerials_ScaleRounding.Clear();
        }

        /// <summary>
        /// Time and thinning state go back to the constructor values, and the per-series MinValues
        /// and MaxValues to their seeds, so the value axes fit the new data.
        /// </summary>
        public void CleanData()
        {
            // Marks the points changed so the next unheld tick redraws the emptied series.
            PointsChanged = true;

            for (int i = 0;i<FullLineSerials.Count;i++)
            {
                FullLineSerials[i].Points.Clear();
                DrawSerials[i].Points.Clear();
            }
            for (int i = 0; i < MinValues.Count; i++)
            {
                MinValues[i] = double.MaxValue;
                MaxValues[i] = double.MinValue;
            }

            this.SimplePlotModel.ResetAllAxes();
                        
            dynamic_mode_lst_transformed_xMax = 10;                 // dxMax
            dynamic_mode_displayedCount = 10;                       // Displayed count difference between the full and the draw
            dynamic_mode_step = 1;                        // dstep
            dynamic_mode_lst_time = 0;                           // lst
            PointCount = 0;
            TimeMax = 0;

        }

        /// <summary>
        /// Switches to dynamic mode. It turns off user zoom and pan on the time axis and zoom on
        /// each value axis, whose ranges each dynamic redraw sets anyway. It needs a value axis at
        /// index ser+1 for every series.
        /// </summary>
        public void Set_Changing_Context()
        {
            ModeChanged = true;
            this.SimplePlotModel.Axes[0].IsZoomEnabled = false;
            this.SimplePlotModel.Axes[0].IsPanEnabled = false;
            for (int i = 0; i < FullLineSerials.Count; i++)
            {
                SimplePlotModel.Axes[i+1].IsZoomEnabled = false;
            }
            PlotDynamic = true;
        }

        public void SetChartTitle(string title)
        {
            this.SimplePlotModel.Title = title;
            this.SimplePlotModel.InvalidatePlot(false);
        }

        /// <summary>
        /// Switches to viewport mode. Zoom and pan return on the time axis only; value-axis zoom
        /// stays as the last Set_Changing_Context left it.
        /// </summary>
        public void Set_Not_Changing_Context()
        {
            ModeChanged = true;
            this.SimplePlotModel.Axes[0].IsZoomEnabled = true;
            this.SimplePlotModel.Axes[0].IsPanEnabled = true;
            PlotDynamic = false;
        }



        /// <summary>
        /// The legend background alpha is 128, 64 or 0 for Default, Shallow and Transparent; None
        /// only hides the legend and keeps its colors.
        /// </summary>
        public void Set_Legend_Style(LegendStyle style)
        {
            switch (style)
            {
                case LegendStyle.Default:
                    SimplePlotModel.IsLegendVisible = true;
                    SimplePlotModel.LegendTextColor = OxyColor.FromArgb(255, 255, 255, 255);
                    SimplePlotModel.LegendBackground = OxyColor.FromArgb(128, 0, 0, 0);
                    break;
                case LegendStyle.Shallow:
                    SimplePlotModel.IsLegendVisible = true;
                    SimplePlotModel.LegendTextColor = OxyColor.FromArgb(255, 255, 255, 255);
                    SimplePlotModel.LegendBackground = OxyColor.FromArgb(64, 0, 0, 0);
                    break;
                case LegendStyle.Transparent:
                    SimplePlotModel.IsLegendVisible = true;
                    SimplePlotModel.LegendTextColor = OxyColor.FromArgb(255, 255, 255, 255);
                    SimplePlotModel.LegendBackground = OxyColor.FromArgb(0, 0, 0, 0);
                    break;
                case LegendStyle.None:
                    SimplePlotModel.IsLegendVisible = false;
                    break;
                default:
                    break;
            }
            this.SimplePlotModel.InvalidatePlot(false);
        }
    }

    /// <summary>
    /// Copies a marshalable structure's unmanaged layout to bytes and back through a temporary
    /// unmanaged buffer sized by Marshal.SizeOf, which the finally block frees on every path.
    /// </summary>
    public class ByteStructConverter
    {
        public byte[] StructToBytes(Object structure)
        {
            int structByteSize = Marshal.SizeOf(structure);//得到结构体字节大小  
            IntPtr structIntPtr = Marshal.AllocHGlobal(structByteSize);//分配结构体需要的非托管内存  

            try
            {
                Marshal.StructureToPtr(structure, structIntPtr, false);//将结构体转换为非托管内存指针  

                byte[] rtnBytes = new byte[structByteSize];//分配转换后需要的字节数组  

                Marshal.Copy(structIntPtr, rtnBytes, 0, structByteSize);//从指定起始位置复制到字节数组  

                return rtnBytes;
            }
            finally
            {
                Marshal.FreeHGlobal(structIntPtr);//释放  
            }

        }

        /// <summary>
        /// Reads exactly Marshal.SizeOf(structType) bytes from the start of the array. A shorter
        /// array makes Marshal.Copy throw, and extra bytes are ignored.
        /// </summary>
        public object BytesToStruct(byte[] bytes, Type structType)
        {
            int structByteSize = Marshal.SizeOf(structType);//得到结构体字节大小  
            IntPtr structIntPtr = Marshal.AllocHGlobal(structByteSize);//分配结构体需要的非托管内存  

            try
            {
                Marshal.Copy(bytes, 0, structIntPtr, structByteSize);//从指定起始位置将字节数组复制到非托管内存指针  

                return Marshal.PtrToStructure(structIntPtr, structType);//将非托管内存指针转换为结构体  
            }
            finally
            {
                Marshal.FreeHGlobal(structIntPtr);//释放  
            }
        }
    }
}
