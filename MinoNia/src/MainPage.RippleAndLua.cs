using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using TorvevanLib;
using MinoNia.Resources;
using MinoNia.ViewModels;

namespace MinoNia
{
    /// <summary>
    /// The VBUS ripple capture, the Lua script (run, stop, console, open) and the record's summary
    /// labels.
    /// </summary>
    public partial class MainPage : Page
    {
        /// <summary>
        /// Part of Setup_Necessary_Services: the ripple capture and the Lua script work through this
        /// run of the device's protocol stack, and the Lua console goes to the terminal pane.
        /// </summary>
        private async Task Setup_VBUSRipple_And_Lua_Services()
        {
            torvevanProtocolVBUSRipple = new TorvevanProtocolVBUSRipple(protocolStack);
            if (!Device.Property.UseLua)
                return;
            torvevanProtocolLua = new TorvevanProtocolLua(protocolStack);
            await torvevanProtocolLua.LuaPutCharHandler_Setup(LuaPutCharHandler);
        }

        #region VBUS Ripple

        /// <summary>
        /// One capture of Buffer_SampleCount samples at the chosen rate onto the VBUS ripple page,
        /// with the ripple frequency the device measures as the plot's title. Each sample comes as
        /// VBUS in mV, a little-endian 16-bit word.
        /// </summary>
        private async void VBUSRippleCaptureButton_Click(object sender, RoutedEventArgs e)
        {
            UI_WorkAround_Start_Button_IsEnabled(false, VBUSRippleCaptureButton);
            VBUSRipple_Sample_Enable = true;
            var oscPlotViewModel = (OSC_PlotViewModel)osc_DisplayPage.plotView1.DataContext;
            int count = Buffer_SampleCount;
            int freq = Freq_VBUSHighSpeedSample;
            // The time axis is laid out again only for a new rate.
            if (VBUSHighSpeedSampleRateChanged)
            {
                VBUSHighSpeedSampleRateChanged = false;
                Initialize_OSC_Plot(oscPlotViewModel, freq);
            }
            try
            {
                byte[] samples = await torvevanProtocolVBUSRipple.ReadVBUSRippleResult((uint)count, (uint)freq);
                double rippleFreq = await torvevanProtocolVBUSRipple.ReadVBUSRippleFreq();
                oscPlotViewModel.CleanData();
                for (int i = 0; i < count; i++)
                {
                    oscPlotViewModel.AddDataPoint(new DataPoint(i, BitConverter.ToUInt16(samples, i * 2) / 1000.0), 0);
                    oscPlotViewModel.FinishOneColumn();
                }
                oscPlotViewModel.SimplePlotModel.Title = string.Format("{0:0}Hz", rippleFreq);
                oscPlotViewModel.SimplePlotModel.Axes[0].Zoom(0, count - 1);
            }
            catch (Exception re)
            {
                ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
            }
            VBUSRipple_Sample_Enable = false;
            UI_WorkAround_Start_Button_IsEnabled(true, VBUSRippleCaptureButton);
        }

        /// <summary>
        /// A time axis and a VBUS axis with its series. One unit of the time axis is one sample, the
        /// step OSC_PlotViewModel thins by; its labels give that sample's time at freq samples/s.
        /// </summary>
        private void Initialize_OSC_Plot(OSC_PlotViewModel oscPlotViewModel, int freq)
        {
            oscPlotViewModel.CleanAxis();
            oscPlotViewModel.CleanLineSerial();
            oscPlotViewModel.AddAxis(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = "Time",
                Key = "XAxis",
                AbsoluteMinimum = 0,
                LabelFormatter = x => string.Format("{0:0.###}µs", x * 1e6 / freq)
            });
            oscPlotViewModel.AddAxis(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = "VBUS(V)",
                Key = "YAxis0",
                IsZoomEnabled = false
            });
            oscPlotViewModel.AddLineSerial(new LineSeries
            {
                Title = "VBUS(V)",
                Color = OxyColor.FromArgb(255, 255, 255, 0),
                XAxisKey = "XAxis",
                YAxisKey = "YAxis0",
                TrackerFormatString = "{0}:{4:0.000}V"
            }, false);
            oscPlotViewModel.InvalidateParamEdit();
            oscPlotViewModel.Set_Not_Changing_Context();
        }
        #endregion

        #region Lua

        /// <summary>
        /// Sends the code pane's script to the device and runs it. It runs until the stop button
        /// ends it; meanwhile the start button stays disabled, which the firmware update reads as a
        /// running script.
        /// </summary>
        private async void Lua_Start_Button_Click(object sender, RoutedEventArgs e)
        {
            UI_WorkAround_Start_Button_IsEnabled(false, Lua_Start_Button);
            try
            {
                await torvevanProtocolLua.Execute_Lua_Programme(luaIDEPage.luaIDECodePage.LuaCodingTextBox.Text);
            }
            catch (Exception re)
            {
                ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
                UI_WorkAround_Start_Button_IsEnabled(true, Lua_Start_Button);
                return;
            }
            UI_WorkAround_Stop_Button_IsEnabled(true, Lua_Stop_Button);
        }

        private async void Lua_Stop_Button_Click(object sender, RoutedEventArgs e)
        {
            UI_WorkAround_Stop_Button_IsEnabled(false, Lua_Stop_Button);
            try
            {
                await torvevanProtocolLua.LuaTerminateCommand();
            }
            catch (Exception re)
            {
                ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
                UI_WorkAround_Stop_Button_IsEnabled(true, Lua_Stop_Button);
                return;
            }
            UI_WorkAround_Start_Button_IsEnabled(true, Lua_Start_Button);
        }

        /// <summary>
        /// The device's Lua console output, appended to the terminal pane. As in UserTCPUtils, the
        /// text starts at byte 9 and is the packet length less 4 bytes long.
        /// </summary>
        private void LuaPutCharHandler(byte[] packet)
        {
            var text = Encoding.UTF8.GetString(packet, 9, (int)TorvevanProtocol.GetPacketLength(packet) - 4);
            luaIDEPage.luaIDEDebugPage.LuaDebugOutputTextBox.AppendText(text);
            luaIDEPage.luaIDEDebugPage.LuaDebugOutputTextBox.ScrollToEnd();
        }

        /// <summary>
        /// Opens a script into the code pane, starting in the script folder, where its Ctrl+S saves.
        /// </summary>
        private void LuaOpenButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Lua script (.lua)|*.lua";
            System.IO.Directory.CreateDirectory(SemiConstants.LuaProgrammeDirectory);
            dlg.InitialDirectory = SemiConstants.LuaProgrammeDirectory;
            if (dlg.ShowDialog() == true)
            {
                luaIDEPage.luaIDECodePage.OpenFile(dlg.FileName);
            }
        }
        #endregion

        /// <summary>
        /// Shows SummaryData in DisplayPage's summary labels: capacity in Ah, energy in Wh, the
        /// plateau voltage in V and the time of the last sample in s.
        /// </summary>
        private void ShowSummaryData()
        {
            displayPage.SummaryLabelCapacity.Content = String.Format(MainPageText.CapacitySprintf_Str, SummaryData.Capacity);
            displayPage.SummaryLabelEnergy.Content = String.Format(MainPageText.EnergySprintf_Str, SummaryData.Energy);
            displayPage.SummaryLabelPlatform.Content = String.Format(MainPageText.PlatformVoltageSprintf_Str, SummaryData.Platform);
            displayPage.SummaryLabelTime.Content = String.Format(MainPageText.TimeSprintf_Str, SummaryData.Time / 1e6);
        }
    }
}
