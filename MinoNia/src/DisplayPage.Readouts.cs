/*
 * Shows live meter readouts, a min/max tree for recorded measurement items, and a tooltip that
 * blocks zooming and panning the plot while recording is running or paused. UpdateMeterStringData
 * formats voltage, current and wattage and rebinds three labels. MaxMinTreeView_SetItems builds
 * one tree node for each record-enabled item flagged ShowMaxMin. UpdateMaxMinData later walks the
 * same items in the same order and fills those nodes by position, so the tree must be rebuilt
 * whenever that set of items changes. The mouse handlers share the tooltip, its trigger reason and
 * a kill timer: a blocked wheel is closed by later mouse movement, and a blocked right press is
 * closed by its release.
 */
using NLog;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TorvevanLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MinoNia
{
    /// <summary>
    /// DisplayPage.xaml 的交互逻辑
    /// </summary>
    public partial class DisplayPage : Page
    {
        /// <summary>
        /// Records exceptions caught while filling the min/max labels.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds preformatted readout strings that the three labels bind to. It raises no change
        /// notifications, so updates must rebind the DataContext.
        /// </summary>
        private class MeterStringData_UI
        {
            public string Voltage { get; set;}
            public string Current { get; set; }
            public string Wattage { get; set; }
        }

        MainPage mainPage;
        public DisplayPage(MainPage main)
        {
            // The main page supplies All_ORID and the recording status that this page reads.
            mainPage = main;


            InitializeComponent();

            // All three labels share one instance. Field initializers run before the constructor
            // body, so meterStringData already exists here.
            VoltageLabel.DataContext = meterStringData;
            CurrentLabel.DataContext = meterStringData;
            WattageLabel.DataContext = meterStringData;
        }

        /// <summary>
        /// The initial text matches the shape PrintDoubleWithLength8 produces for zero.
        /// </summary>
        MeterStringData_UI meterStringData = new MeterStringData_UI() { Voltage="0.00000V", Current="0.00000A", Wattage="0.00000W" };

        /// <summary>
        /// Values below 10 get five decimals, so 3.14159265 becomes "3.14159V". Other values get at
        /// least two integer digits and four decimals, so 12.345678 becomes "12.3457V". Values of
        /// 100 or more yield longer text. Negative values take the first branch.
        /// </summary>
        string PrintDoubleWithLength8(double value, string unit)
        {
            string str;
            if (value < 10)
                str = String.Format("{0:0.00000}" + unit, value);
            else
                str = String.Format("{0:00.0000}" + unit, value);
            return str;
        }


        public void UpdateMeterStringData(double voltage, double current, double wattage)
        {
            meterStringData.Voltage = PrintDoubleWithLength8(voltage, "V");
            meterStringData.Current = PrintDoubleWithLength8(current, "A");
            meterStringData.Wattage = PrintDoubleWithLength8(wattage, "W");

            // Setting DataContext to null and back makes the bindings re-read the properties,
            // because the object itself signals no change.
            VoltageLabel.DataContext = null;
            VoltageLabel.DataContext = meterStringData;
            CurrentLabel.DataContext = null;
            CurrentLabel.DataContext = meterStringData;
            WattageLabel.DataContext = null;
            WattageLabel.DataContext = meterStringData;
        }

        /// <summary>
        /// Counter c advances only for items that pass the same RecordEnabled and ShowMaxMin test
        /// used by MaxMinTreeView_SetItems, so the c-th tree node pairs with the c-th qualifying
        /// item. The method returns early when there are no items or the tree has not been built.
        /// </summary>
        public void UpdateMaxMinData()
        {
            int c = 0;
            if (mainPage.All_ORID == null)
                return;
            if (MaxMinTreeView == null)
                return;
            if (MaxMinTreeView.Items.Count == 0)
                return;
            foreach (var measureTreeRoot in mainPage.All_ORID)
            {
                foreach (var measureItem in measureTreeRoot)
                {
                    if (measureItem.RecordEnabled && measureItem.ShowMaxMin)
                    {
                        try
                        {
                            if (MaxMinTreeView.Items.Count > c)
                            {
                                // "No Data" stays when the stored minimum is still
                                // double.MaxValue.
                                string s = "No Data";
                                if (((TreeViewItem)MaxMinTreeView.Items[c]).Items[0] != null)
                                {
                                    // For example, a minimum of 1.23456 with unit "V" is shown as
                                    // "Min 1.2346V".
                                    if (measureItem.maxMinStorage.MinValue < double.MaxValue)
                                        s = String.Format("Min {0:0.0000}{1}", measureItem.maxMinStorage.MinValue, measureItem.ItemUnit);
                                    ((Label)((TreeViewItem)MaxMinTreeView.Items[c]).Items[0]).Content = s;
                                }
                                if (((TreeViewItem)MaxMinTreeView.Items[c]).Items[1] != null)
                                {
                                    if (measureItem.maxMinStorage.MaxValue > double.MinValue)
                                        s = String.Format("Max {0:0.0000}{1}", measureItem.maxMinStorage.MaxValue, measureItem.ItemUnit);
                                    ((Label)((TreeViewItem)MaxMinTreeView.Items[c]).Items[1]).Content = s;
                                }
                            }

                            // Nodes beyond the tree's current count are simply skipped.
                            c = c + 1;
                        }
                        catch (Exception e)
                        {
                            // A failure on one item is logged, and the loop moves on to the next
                            // item.
                            Logger.Error(e.ToString());
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Records which gesture opened the tooltip, so that only the matching close path dismisses
        /// it.
        /// </summary>
        enum ToolTipTriggered_riyou
        {
            TryToPan,
            TryToZoom,
        }

        ToolTipTriggered_riyou toolTipTriggered_riyou;

        /// <summary>
        /// Created and replaced in PlotView1_MouseMove, and dropped by Tooltip_Killer.
        /// </summary>
        DispatcherTimer tooltip_kill_timer;

        /// <summary>
        /// Null means no tooltip is showing. A new tooltip is only created while this is null.
        /// </summary>
        ToolTip tooltip = null;
        /// <summary>
        /// Returns true while recording is running or paused, meaning the gesture must be blocked.
        /// The first blocked gesture opens the tooltip and stores its reason. It returns false in
        /// all other states.
        /// </summary>
        bool ScrollDragForbiddenShow(ToolTipTriggered_riyou riyou)
        {
            if((mainPage.OnlineRecordPrimeStatus == MainPage.OnlineRecordPrimeStatus_t.RUNNING) || (mainPage.OnlineRecordPrimeStatus == MainPage.OnlineRecordPrimeStatus_t.PAUSED))
            {
                if(tooltip==null)
                {
                    toolTipTriggered_riyou = riyou;
                    tooltip = new ToolTip()
                    {
                        Content = "记录运行过程中不允许缩放或平移",
                    };

                    tooltip.IsOpen = true;
                }
                return true;
            }
            
            return false;

        }

        private void PlotView1_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
           // Marking the event handled in the preview phase keeps the plot from receiving the
           // wheel and zooming.
           if(ScrollDragForbiddenShow(ToolTipTriggered_riyou.TryToZoom)==true)
           {
                e.Handled = true;
           }
        }

        /// <summary>
        /// Runs once on the timer tick. It acts only on a zoom tooltip: it closes it, then stops
        /// and discards the timer.
        /// </summary>
        void Tooltip_Killer(object sender,EventArgs e)
        {
            if ((tooltip != null) && (toolTipTriggered_riyou == ToolTipTriggered_riyou.TryToZoom))
            {
                tooltip.IsOpen = false;
                tooltip = null;
                tooltip_kill_timer.IsEnabled = false;
                tooltip_kill_timer = null;
            }


        }

        /// <summary>
        /// Each move while the zoom tooltip is open stops the old timer and starts a fresh one. The
        /// tooltip therefore closes about 100 ms after the most recent move.
        /// </summary>
        private void PlotView1_MouseMove(object sender, MouseEventArgs e)
        {
                if ((tooltip != null)&&(toolTipTriggered_riyou == ToolTipTriggered_riyou.TryToZoom))
                {
                if(tooltip_kill_timer==null)
                {
                    tooltip_kill_timer = new DispatcherTimer();
                }
                else
                {
                    tooltip_kill_timer.IsEnabled = false;
                    tooltip_kill_timer = new DispatcherTimer();
                }

                tooltip_kill_timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                tooltip_kill_timer.Tick += Tooltip_Killer;
                tooltip_kill_timer.Start();
                }
        }

        /// <summary>
        /// Swallowing the right-button press keeps the plot from starting a drag while recording.
        /// </summary>
        private void PlotView1_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ScrollDragForbiddenShow(ToolTipTriggered_riyou.TryToPan) == true)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closes a pan tooltip on release and swallows the release as well. A zoom tooltip is left
        /// for the timer to close.
        /// </summary>
        private void PlotView1_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if ((tooltip != null)&&(toolTipTriggered_riyou== ToolTipTriggered_riyou.TryToPan))
            {
                tooltip.IsOpen = false;
                tooltip = null;
                e.Handled = true;
            }
        }

        public void ClearMaxMinTreeView()
        {
            MaxMinTreeView.Items.Clear();
        }

        /// <summary>
        /// Rebuilds the tree from scratch. Each qualifying item gets a node headed by ItemName,
        /// with the min label at child index 0 and the max label at index 1, the order
        /// UpdateMaxMinData depends on. The labels stay empty until UpdateMaxMinData fills them.
        /// </summary>
        public void MaxMinTreeView_SetItems()
        {

            MaxMinTreeView.Items.Clear();
            foreach (var measureTreeRoot in mainPage.All_ORID)
            {
                foreach (var measureItem in measureTreeRoot)
                {
                    if (measureItem.RecordEnabled && measureItem.ShowMaxMin)
                    {
                        TreeViewItem treeViewItem = new TreeViewItem();
                        treeViewItem.Header = measureItem.ItemName;
                        treeViewItem.FontSize = 12;
                        MaxMinTreeView.Items.Add(treeViewItem);


                        Label minLabel = new Label();
                        Label maxLabel = new Label();
                        
                        // Consolas is monospaced, so the fixed-decimal numbers line up.
                        minLabel.FontFamily= new System.Windows.Media.FontFamily("Consolas");
                        maxLabel.FontFamily = new System.Windows.Media.FontFamily("Consolas");

                        treeViewItem.Items.Add(minLabel);
                        treeViewItem.Items.Add(maxLabel);
                    }
                }
            }
        }
    }
}
