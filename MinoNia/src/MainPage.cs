using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Collections.ObjectModel;

using Newtonsoft.Json;

using NLog;

using System.Media;
using System.IO;


using Microsoft.Win32;

using MahApps.Metro.Controls;

using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Security.Principal;
using System.Windows.Media.Animation;

using TorvevanLib;

using MinoNia.Resources;

namespace MinoNia
{
    public partial class MainPage : Page
    {
		#region View Variables
		Screenshot screenshot;

		Xceed.Wpf.AvalonDock.Layout.LayoutAnchorable BasiclayOutAnc;
		Xceed.Wpf.AvalonDock.Layout.LayoutAnchorable OSC_layOutAnc;
		Xceed.Wpf.AvalonDock.Layout.LayoutAnchorable lua_layOutAnc;
		Xceed.Wpf.AvalonDock.Layout.LayoutAnchorable pd_listener_layoutAnc;
        #endregion

        #region Fast Charge Trigger Vars
        FastChargeTriggerStatus_t FastChargeTriggerStatus;

		private DispatcherTimer FastChargeTrigger_Value_Change_Timer;

		private TorvevanProtocolFastCharge torvevanProtocolFastCharge;
		#endregion

		#region Meter
		private TorvevanProtocolMeterData torvevanMeter;
        private TorvevanProtocolLua torvevanProtocolLua;
        private CancellationTokenSource tcpCancelToken;
        #endregion

        #region VBUS Ripple Vars

        private TorvevanProtocolVBUSRipple torvevanProtocolVBUSRipple;
        private int Freq_VBUSHighSpeedSample, Sensor_Count;
        #endregion

        #region Loop Test Vars

        private TorvevanProtocolPDListener torvevanPDListener;
        private DateTime PD_Listener_Start_Time;
        public ObservableCollection<ObservableCollection<OnlineRecordItemDataBind_t>> All_ORID;

        #endregion

        #region Load Controller Vars
        /// <summary>
        /// Load Controller Handling Protocol Layer
        /// </summary>
        private TorvevanProtocolLoadCon torvevanLoadCon;
        private TorvevanProtocolLoadCon.LoadConReport_t LoadConReport_Now;
        private DispatcherTimer LoadConChangeTimer;
        /// <summary>
        /// for monitoring which tab is actived to differentiate load box mode
        /// </summary>
        private int lstModeIndex;

        #endregion

        #region Online Chart Export Vars
        public bool ExportParam_OK;
        public uint Export_Width,Export_Height;
        #endregion

        #region Online Record Vars
        private int OR_Time_Index, OR_Voltage_Index, OR_Current_Index, OR_DP_Index, OR_DM_Index;
        private DateTime OnlineRecordStartTime;
		
        //2019/9/4 Added for generic auxiliary record item logger
        /// <summary>
        /// key = aux item name, value = OnlineRecordAuxItemDataBind index
        /// </summary>
        private Dictionary<string, int> OnlineRecordAuxItemDataBind_IndexDict;

        /// <summary>
        /// key = record item name, value = OnlineRecordItemDataBind index
        /// </summary>
        private Dictionary<string, int> OnlineRecordItemDataBind_IndexDict;
        #endregion

        #region Clean Code Vars
        public TorvevanDeviceScanHelper.TorvevanDevice targetDevice;
		public MainWindow mainWindow;
		public TorvevanProtocol protocolStack;
		string targetDeviceName;
		public string deviceName;
		public PageLog pageLog;
		public PageLog updateLog;
        private LuaIDEPage luaIDEPage;

		public DisplayPage displayPage;
		private OSC_DisplayPage osc_DisplayPage;
        private PDListenerPage pdListenerPage;
		private PlotViewModel plotViewModel;
        private System.IO.FileSystemWatcher LuaDirFileSystemWatcher;
		private FirmwareUpdater updater;
		TorvevanProtocol.RegisterEventHandler registerEventHandler;

		const float PrintableMinimumTemperature = 233.15f;
		const float PrintableMaximumTemperature = 473.15f;

		private PageMode MainPageMode = PageMode.Connected;

		/// <summary>
		/// mainpage setting object
		/// </summary>
		private MainPage_Settings mainPageSettings;

		const bool __DEBUG_PACKET_TIME = false;
        #endregion
        #region Meter Value
        TorvevanProtocolMeterData.USBMeterData_t lstUSBMeterData;
		
        TorvevanProtocol.LoadConInfoReport loadConInfo;
		private DispatcherTimer loadConStatusTimer;
		#endregion
		/// <summary>
		/// Captures the device screen and shows it in ScreenshotImage. The screen type picks the
		/// capture size and the converter that turns the raw data into an image. A screen type with
		/// no case here does nothing and leaves the current screenshot as it is.
		/// </summary>
		private async void ScreenShotButton_Click(object sender, RoutedEventArgs e)
        {
			// A failed capture puts the previous converter back, so saving still writes the last
			// screenshot taken.
			var lastScreenshot = this.screenshot;
			try
			{
				switch(Device.Property.Screen)
				{
					case ScreenType.bit4_160128:
						{
							this.screenshot = new Screenshot4bit160128();
							// The button is disabled while the await is pending to stop overlapping
							// captures. If Screenshot_Take throws, the catch enables it again.
							ScreenShotButton.IsEnabled = false;
							var screenshot_data = await new TorvevanProtocolScreenshot(protocolStack)
								.Screenshot_Take(160, 128, 0.5);
							ScreenShotButton.IsEnabled = true;
							ScreenshotImage.Source = screenshot.ScreenshotConvert(screenshot_data);
							// If the converted bitmap is 160 by 128, a 200 by 160 box has the same
							// 1.25 ratio. UniformToFill then scales it by 1.25 on both axes
							// (160→200, 128→160) and nothing is cropped.
							ScreenshotImage.Height = 160;
							ScreenshotImage.Width = 200;
							ScreenshotImage.Stretch = Stretch.UniformToFill;
						
						}
						break;
					case ScreenType.bit16_240135:
						{
							this.screenshot = new Screenshot16bit240135();
							ScreenShotButton.IsEnabled = false;
							var screenshot_data = await new TorvevanProtocolScreenshot(protocolStack)
								.Screenshot_Take(240, 135, 2);
							ScreenShotButton.IsEnabled = true;
							ScreenshotImage.Source = screenshot.ScreenshotConvert(screenshot_data);
							// The 240 by 135 capture is shown at its own size, so it is not
							// scaled.
							ScreenshotImage.Height = 135;
							ScreenshotImage.Width = 240;
						}
						break;
				}
			}
			catch (Exception re)
			{
				this.screenshot = lastScreenshot;
				ScreenShotButton.IsEnabled = true;
				ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
			}
			
		}

		/// <summary>
		/// Writes the last converted screenshot to a BMP file. If no capture has ever succeeded the
		/// field is still null, so the user gets a message and no dialog opens.
		/// </summary>
		private void ScreenShotSaveButton_Click(object sender, RoutedEventArgs e)
		{
			if(this.screenshot == null)
            {
				ShowMessageBox(MainPageText.Error_Title_Text, MainPageText.NoScreenShot);
				return;
            }

			// The button stays disabled while the modal dialog is open and is enabled again
			// whether the user saves or cancels.
			ScreenShotSaveButton.IsEnabled = false;
			SaveFileDialog saveFileDialog = new SaveFileDialog();

			saveFileDialog.DefaultExt = ".bmp";
			saveFileDialog.Filter = "BMP (*.bmp) |*.bmp";


			// ShowDialog returns a nullable bool, and only an explicit true (OK) leads to a write.
			// Cancel or close skips the save.
			if (saveFileDialog.ShowDialog() == true)
			{
				screenshot.SaveBitmapTo(saveFileDialog.FileName);
			}

			ScreenShotSaveButton.IsEnabled = true;
		}

        async void TimeSyncButton_Click(object sender, RoutedEventArgs e)
        {
			//Time Sync with Window
			//unixtime
			try
			{
				// Seconds since the Unix epoch in UTC, written as one register word. The cast to
				// uint drops the fraction, so 12.9 seconds is written as 12.
				await protocolStack.WriteRegister(TorvevanLib.TorvevanProtocol.Reg.RTC_UTC_UNIX, new uint[] { (uint) (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds });
			}
			catch (Exception re)
			{
				ShowMessageBox(MainPageText.Error_Title_Text, re.ToString());
				return;
			}
			// The success hint is reached only when the write did not throw, because the catch
			// returns first.
			ShowMessageBox(MainPageText.Hint_Title_Text, MainPageText.TimeSyncDone);
		}
		/// <summary>
		/// The Start, Stop and Pause helpers each set IsEnabled and pair it with a foreground
		/// color. Each has its own enabled tint, and all three use the same dark gray (80, 80, 80)
		/// when disabled.
		/// </summary>
		private void UI_WorkAround_Start_Button_IsEnabled(bool enabled,Button target)
        {
			
			target.IsEnabled = enabled;
			if(enabled)
				target.Foreground = new SolidColorBrush(Color.FromArgb(255, 141, 210, 138));
			else
				target.Foreground = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
		}
		private void UI_WorkAround_Stop_Button_IsEnabled(bool enabled, Button target)
		{
			target.IsEnabled = enabled;
			if (enabled)
				target.Foreground = new SolidColorBrush(Color.FromArgb(255, 243, 139, 118));
			else
				target.Foreground = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
		}
		private void UI_WorkAround_Pause_Button_IsEnabled(bool enabled, Button target)
		{
			target.IsEnabled = enabled;
			if (enabled)
				target.Foreground = new SolidColorBrush(Color.FromArgb(255, 113, 202, 255));
			else
				target.Foreground = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
		}

		/// <summary>
		/// Hides the dock panels and tree view for features the connected device's properties say
		/// it lacks. Panels for supported features are left as they are.
		/// </summary>
		private void RemoveUnsupportedPanels()
        {
			
            if (!Device.Property.UseLoadCon)
            {
				moduleControlPanel.Hide(true);
			}
			if(!Device.Property.UseLua)
            {
				LuaScriptPanel.Hide(true);
				// The Lua script panel and the Lua layout anchorable are both hidden, so no Lua
				// view stays reachable.
				lua_layOutAnc.Hide(true);
				
			}
			if(!Device.Property.UseRTC)
            {
				// Collapsed also removes the tree view's space from the layout, not just its
				// drawing.
				TimeTreeView.Visibility = Visibility.Collapsed;
            }



        }

		/// <summary>
		/// Makes sure the device runs in targetMode, then refreshes deviceInfo. Changing mode
		/// closes the connection and waits for the device to come back. A new protocol stack is
		/// then built with the same register handler. When the mode already matches, only the info
		/// is read again.
		/// </summary>
		async Task Guarantee_Mode(RunningMode targetMode)
        {
			// The enum is cast to UInt32 so it can be compared with the raw mode value from the
			// last info read.
			if (deviceInfo.Mode != (UInt32) targetMode)
			{
				if (targetMode == RunningMode.Bootloader)
					await protocolStack.EnterBootloader();
				else
					await protocolStack.ExitBootloader();
				//We must reopen the device and renew paramter
				try
                {
					// A failure while closing is only logged as a warning, and the reconnect still
					// goes ahead.
					await protocolStack.CloseConnection();
					// protocolStack stays null from here until the reconnected instance is
					// assigned below.
					protocolStack = null;
				}
				catch(Exception exp)
                {
					Logger.Warn(exp.ToString());
				}


				updateLog.Write("Updater", "Device is not in target mode, sending command to enter " + targetMode.ToString() + " mode.", PageLog.LogType.Information);
				updateLog.Write("Updater", "Reconnecting...", PageLog.LogType.Information);
				// This waits until the same target device can be reached again before a new stack
				// is opened on it.
				await TorvevanDeviceReconnectHelper.ReconnectionWaiter(this.targetDevice);
				protocolStack = new TorvevanProtocol(targetDevice,registerEventHandler);
				// The new stack is set to request/response receiving before any further register
				// access.
				protocolStack.ReceiverMode = TorvevanProtocol.DataReceiver_Mode.RequestResponse;
				updateLog.Write("Updater", "Reconnected.", PageLog.LogType.Information);
            }

            // The info is read again in both paths, so deviceInfo.Mode matches the device for the
            // next call.
            await ReadDeviceInfo();

        }

		void UpdateDisplayAddress(uint addr)
        {
			// The address is shown as at least six uppercase hex digits, so 0x1A2B shows as
			// "001A2B". Values above 0xFFFFFF just print more digits.
			UpdateProgressLabel.Content = string.Format("{0:X6}", addr);
		}
	}
}
