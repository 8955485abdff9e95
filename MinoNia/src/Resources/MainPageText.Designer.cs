namespace MinoNia.Resources {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder によって自動生成されました
    // コードを追加または削除するには、.ResX ファイルを編集してから、/str オプションを指定して resgen 
    // を実行するか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class MainPageText {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal MainPageText() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MinoNia.Resources.MainPageText", typeof(MainPageText).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての検索リソースの現在のスレッドの 
        ///   CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Accumulation_TextTitle {
            get {
                return ResourceManager.GetString("Accumulation_TextTitle", resourceCulture);
            }
        }
        
        public static string Apply_Text {
            get {
                return ResourceManager.GetString("Apply_Text", resourceCulture);
            }
        }
        
        public static string Auto_StartStop_Text {
            get {
                return ResourceManager.GetString("Auto_StartStop_Text", resourceCulture);
            }
        }
        
        public static string AutoSatrtStop_Status_Text {
            get {
                return ResourceManager.GetString("AutoSatrtStop_Status_Text", resourceCulture);
            }
        }
        
        public static string AutoStartStop_Status_AutoStopped_Text {
            get {
                return ResourceManager.GetString("AutoStartStop_Status_AutoStopped_Text", resourceCulture);
            }
        }
        
        public static string AutoStartStop_Status_ManuallyStopped_Text {
            get {
                return ResourceManager.GetString("AutoStartStop_Status_ManuallyStopped_Text", resourceCulture);
            }
        }
        
        public static string AutoStartStop_Status_None_Text {
            get {
                return ResourceManager.GetString("AutoStartStop_Status_None_Text", resourceCulture);
            }
        }
        
        public static string AutoStartStop_Status_WaitForStartCondition_Text {
            get {
                return ResourceManager.GetString("AutoStartStop_Status_WaitForStartCondition_Text", resourceCulture);
            }
        }
        
        public static string AutoStartStop_Status_WaitForStopCondition_Text {
            get {
                return ResourceManager.GetString("AutoStartStop_Status_WaitForStopCondition_Text", resourceCulture);
            }
        }
        
        public static string AutoStartStop_Status_WaitForStopConfirm_Text {
            get {
                return ResourceManager.GetString("AutoStartStop_Status_WaitForStopConfirm_Text", resourceCulture);
            }
        }
        
        public static string AutoStartStopStatus_NoFileCreated {
            get {
                return ResourceManager.GetString("AutoStartStopStatus_NoFileCreated", resourceCulture);
            }
        }
        
        public static string AuxRecord_Title {
            get {
                return ResourceManager.GetString("AuxRecord_Title", resourceCulture);
            }
        }
        
        public static string Basic_Tab_Title {
            get {
                return ResourceManager.GetString("Basic_Tab_Title", resourceCulture);
            }
        }
        
        public static string BootloaderVersion_Text {
            get {
                return ResourceManager.GetString("BootloaderVersion_Text", resourceCulture);
            }
        }
        
        public static string CannotChangeModeWhileRunning {
            get {
                return ResourceManager.GetString("CannotChangeModeWhileRunning", resourceCulture);
            }
        }
        
        public static string CannotEstablishConnectionWithCharger {
            get {
                return ResourceManager.GetString("CannotEstablishConnectionWithCharger", resourceCulture);
            }
        }
        
        public static string CannotScrollOrPan {
            get {
                return ResourceManager.GetString("CannotScrollOrPan", resourceCulture);
            }
        }
        
        public static string CapacitySprintf_Str {
            get {
                return ResourceManager.GetString("CapacitySprintf_Str", resourceCulture);
            }
        }
        
        public static string CodePage_Title {
            get {
                return ResourceManager.GetString("CodePage_Title", resourceCulture);
            }
        }
        
        public static string Color_Header_Text {
            get {
                return ResourceManager.GetString("Color_Header_Text", resourceCulture);
            }
        }
        
        public static string Confirm_Button {
            get {
                return ResourceManager.GetString("Confirm_Button", resourceCulture);
            }
        }
        
        public static string CreateNew_ButtonText {
            get {
                return ResourceManager.GetString("CreateNew_ButtonText", resourceCulture);
            }
        }
        
        public static string DeviceInBootloaderMode {
            get {
                return ResourceManager.GetString("DeviceInBootloaderMode", resourceCulture);
            }
        }
        
        public static string Display_Enabled_Text {
            get {
                return ResourceManager.GetString("Display_Enabled_Text", resourceCulture);
            }
        }
        
        public static string Edge_Voltage_Text {
            get {
                return ResourceManager.GetString("Edge_Voltage_Text", resourceCulture);
            }
        }
        
        public static string Enable_Checkbox_Text {
            get {
                return ResourceManager.GetString("Enable_Checkbox_Text", resourceCulture);
            }
        }
        
        public static string EnergySprintf_Str {
            get {
                return ResourceManager.GetString("EnergySprintf_Str", resourceCulture);
            }
        }
        
        public static string Error_Title_Text {
            get {
                return ResourceManager.GetString("Error_Title_Text", resourceCulture);
            }
        }
        
        public static string Export_ButtonText {
            get {
                return ResourceManager.GetString("Export_ButtonText", resourceCulture);
            }
        }
        
        public static string ExportImageParamError {
            get {
                return ResourceManager.GetString("ExportImageParamError", resourceCulture);
            }
        }
        
        public static string ExportPlotImage_Height {
            get {
                return ResourceManager.GetString("ExportPlotImage_Height", resourceCulture);
            }
        }
        
        public static string ExportPlotImage_Title {
            get {
                return ResourceManager.GetString("ExportPlotImage_Title", resourceCulture);
            }
        }
        
        public static string ExportPlotImage_Width {
            get {
                return ResourceManager.GetString("ExportPlotImage_Width", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_CurrentLimit_Programmable_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_CurrentLimit_Programmable_Text", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_CurrentLimit_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_CurrentLimit_Text", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_CurrentLimitRange_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_CurrentLimitRange_Text", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_ProtoolProperty_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_ProtoolProperty_Text", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_SmoothReg_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_SmoothReg_Text", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_SmoothRegSupport_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_SmoothRegSupport_Text", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_SmoothVoltageRange_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_SmoothVoltageRange_Text", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_Status_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_Status_Text", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_StepReg_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_StepReg_Text", resourceCulture);
            }
        }
        
        public static string FastChageTrigger_StepRegSupport_Text {
            get {
                return ResourceManager.GetString("FastChageTrigger_StepRegSupport_Text", resourceCulture);
            }
        }
        
        public static string FastChargeRunning_FWUpgradeDekinai {
            get {
                return ResourceManager.GetString("FastChargeRunning_FWUpgradeDekinai", resourceCulture);
            }
        }
        
        public static string FastChargeTrigger_Control_Text {
            get {
                return ResourceManager.GetString("FastChargeTrigger_Control_Text", resourceCulture);
            }
        }
        
        public static string FastChargeTrigger_Idle {
            get {
                return ResourceManager.GetString("FastChargeTrigger_Idle", resourceCulture);
            }
        }
        
        public static string FastChargeTrigger_NotSupported {
            get {
                return ResourceManager.GetString("FastChargeTrigger_NotSupported", resourceCulture);
            }
        }
        
        public static string FastChargeTrigger_ProtocolSelect_Text {
            get {
                return ResourceManager.GetString("FastChargeTrigger_ProtocolSelect_Text", resourceCulture);
            }
        }
        
        public static string FastChargeTrigger_ReleaseRequesting {
            get {
                return ResourceManager.GetString("FastChargeTrigger_ReleaseRequesting", resourceCulture);
            }
        }
        
        public static string FastChargeTrigger_Running {
            get {
                return ResourceManager.GetString("FastChargeTrigger_Running", resourceCulture);
            }
        }
        
        public static string FastChargeTrigger_Tab_Title {
            get {
                return ResourceManager.GetString("FastChargeTrigger_Tab_Title", resourceCulture);
            }
        }
        
        public static string FastChargeTrigger_TriggerRequesting {
            get {
                return ResourceManager.GetString("FastChargeTrigger_TriggerRequesting", resourceCulture);
            }
        }
        
        public static string FastChargeTrigger_ValueUpdating {
            get {
                return ResourceManager.GetString("FastChargeTrigger_ValueUpdating", resourceCulture);
            }
        }
        
        public static string FileOperation_Text {
            get {
                return ResourceManager.GetString("FileOperation_Text", resourceCulture);
            }
        }
        
        public static string FirmwareUpdate_NotNow {
            get {
                return ResourceManager.GetString("FirmwareUpdate_NotNow", resourceCulture);
            }
        }
        
        public static string FirmwareUpdate_OK {
            get {
                return ResourceManager.GetString("FirmwareUpdate_OK", resourceCulture);
            }
        }
        
        public static string FirmwareUpdate_Text {
            get {
                return ResourceManager.GetString("FirmwareUpdate_Text", resourceCulture);
            }
        }
        
        public static string FirmwareUpdateButton_Text {
            get {
                return ResourceManager.GetString("FirmwareUpdateButton_Text", resourceCulture);
            }
        }
        
        public static string FirmwareVersion_Furusugiru {
            get {
                return ResourceManager.GetString("FirmwareVersion_Furusugiru", resourceCulture);
            }
        }
        
        public static string GraphApperance_Text {
            get {
                return ResourceManager.GetString("GraphApperance_Text", resourceCulture);
            }
        }
        
        public static string Hint_Title_Text {
            get {
                return ResourceManager.GetString("Hint_Title_Text", resourceCulture);
            }
        }
        
        public static string Improper_StopTime_Text {
            get {
                return ResourceManager.GetString("Improper_StopTime_Text", resourceCulture);
            }
        }
        
        public static string ImproperStartCurrent_text {
            get {
                return ResourceManager.GetString("ImproperStartCurrent_text", resourceCulture);
            }
        }
        
        public static string ImproperStopCurrent_Text {
            get {
                return ResourceManager.GetString("ImproperStopCurrent_Text", resourceCulture);
            }
        }
        
        public static string Item_Header_Text {
            get {
                return ResourceManager.GetString("Item_Header_Text", resourceCulture);
            }
        }
        
        public static string Legend_Default_Text {
            get {
                return ResourceManager.GetString("Legend_Default_Text", resourceCulture);
            }
        }
        
        public static string Legend_None_Text {
            get {
                return ResourceManager.GetString("Legend_None_Text", resourceCulture);
            }
        }
        
        public static string Legend_Shallow_Text {
            get {
                return ResourceManager.GetString("Legend_Shallow_Text", resourceCulture);
            }
        }
        
        public static string Legend_Text {
            get {
                return ResourceManager.GetString("Legend_Text", resourceCulture);
            }
        }
        
        public static string Legend_Transparent_Text {
            get {
                return ResourceManager.GetString("Legend_Transparent_Text", resourceCulture);
            }
        }
        
        public static string LoadCon_Capability {
            get {
                return ResourceManager.GetString("LoadCon_Capability", resourceCulture);
            }
        }
        
        public static string LoadCon_ConstantCurrentMode {
            get {
                return ResourceManager.GetString("LoadCon_ConstantCurrentMode", resourceCulture);
            }
        }
        
        public static string LoadCon_ConstantCurrentSetting {
            get {
                return ResourceManager.GetString("LoadCon_ConstantCurrentSetting", resourceCulture);
            }
        }
        
        public static string LoadCon_ConstantPowerMode {
            get {
                return ResourceManager.GetString("LoadCon_ConstantPowerMode", resourceCulture);
            }
        }
        
        public static string LoadCon_ConstantPowerSetting {
            get {
                return ResourceManager.GetString("LoadCon_ConstantPowerSetting", resourceCulture);
            }
        }
        
        public static string LoadCon_Control_Title {
            get {
                return ResourceManager.GetString("LoadCon_Control_Title", resourceCulture);
            }
        }
        
        public static string LoadCon_CoreTemperature {
            get {
                return ResourceManager.GetString("LoadCon_CoreTemperature", resourceCulture);
            }
        }
        
        public static string LoadCon_CurrentRange {
            get {
                return ResourceManager.GetString("LoadCon_CurrentRange", resourceCulture);
            }
        }
        
        public static string LoadCon_ProtectionVoltageSetting {
            get {
                return ResourceManager.GetString("LoadCon_ProtectionVoltageSetting", resourceCulture);
            }
        }
        
        public static string LoadCon_RampUpMode {
            get {
                return ResourceManager.GetString("LoadCon_RampUpMode", resourceCulture);
            }
        }
        
        public static string LoadCon_RampupSlope {
            get {
                return ResourceManager.GetString("LoadCon_RampupSlope", resourceCulture);
            }
        }
        
        public static string LoadCon_RampupStart {
            get {
                return ResourceManager.GetString("LoadCon_RampupStart", resourceCulture);
            }
        }
        
        public static string LoadCon_RampupStop {
            get {
                return ResourceManager.GetString("LoadCon_RampupStop", resourceCulture);
            }
        }
        
        public static string LoadCon_RunningStatus {
            get {
                return ResourceManager.GetString("LoadCon_RunningStatus", resourceCulture);
            }
        }
        
        public static string LoadCon_Status {
            get {
                return ResourceManager.GetString("LoadCon_Status", resourceCulture);
            }
        }
        
        public static string LoadCon_Status_Label_ {
            get {
                return ResourceManager.GetString("LoadCon_Status_Label_", resourceCulture);
            }
        }
        
        public static string LoadCon_UserTemperature {
            get {
                return ResourceManager.GetString("LoadCon_UserTemperature", resourceCulture);
            }
        }
        
        public static string LoadCon_VoltageRange {
            get {
                return ResourceManager.GetString("LoadCon_VoltageRange", resourceCulture);
            }
        }
        
        public static string LoadCon_WattageRange {
            get {
                return ResourceManager.GetString("LoadCon_WattageRange", resourceCulture);
            }
        }
        
        public static string LoadConPrimeStatus_Adjust_Failure {
            get {
                return ResourceManager.GetString("LoadConPrimeStatus_Adjust_Failure", resourceCulture);
            }
        }
        
        public static string LoadConPrimeStatus_Idle {
            get {
                return ResourceManager.GetString("LoadConPrimeStatus_Idle", resourceCulture);
            }
        }
        
        public static string LoadConPrimeStatus_Low_Voltage_Pause {
            get {
                return ResourceManager.GetString("LoadConPrimeStatus_Low_Voltage_Pause", resourceCulture);
            }
        }
        
        public static string LoadConPrimeStatus_OverPowerProtected {
            get {
                return ResourceManager.GetString("LoadConPrimeStatus_OverPowerProtected", resourceCulture);
            }
        }
        
        public static string LoadConPrimeStatus_OverTemperatureProtected {
            get {
                return ResourceManager.GetString("LoadConPrimeStatus_OverTemperatureProtected", resourceCulture);
            }
        }
        
        public static string LoadConPrimeStatus_Running {
            get {
                return ResourceManager.GetString("LoadConPrimeStatus_Running", resourceCulture);
            }
        }
        
        public static string LoadConPrimeStatus_TurnOffRequested {
            get {
                return ResourceManager.GetString("LoadConPrimeStatus_TurnOffRequested", resourceCulture);
            }
        }
        
        public static string LoadConPrimeStatus_TurnOnRequested {
            get {
                return ResourceManager.GetString("LoadConPrimeStatus_TurnOnRequested", resourceCulture);
            }
        }
        
        public static string LoadConRunning_FWUpgradeDekinai {
            get {
                return ResourceManager.GetString("LoadConRunning_FWUpgradeDekinai", resourceCulture);
            }
        }
        
        public static string LoadController_Text {
            get {
                return ResourceManager.GetString("LoadController_Text", resourceCulture);
            }
        }
        
        public static string LocalScript {
            get {
                return ResourceManager.GetString("LocalScript", resourceCulture);
            }
        }
        
        public static string Lua_Control_Text {
            get {
                return ResourceManager.GetString("Lua_Control_Text", resourceCulture);
            }
        }
        
        public static string Lua_Interpreter_Memory_WaterMark_Text {
            get {
                return ResourceManager.GetString("Lua_Interpreter_Memory_WaterMark_Text", resourceCulture);
            }
        }
        
        public static string Lua_Interpreter_Total_Memory_Text {
            get {
                return ResourceManager.GetString("Lua_Interpreter_Total_Memory_Text", resourceCulture);
            }
        }
        
        public static string Lua_Memory_Status_Lua_Process_Text {
            get {
                return ResourceManager.GetString("Lua_Memory_Status_Lua_Process_Text", resourceCulture);
            }
        }
        
        public static string Lua_Memory_Status_Text {
            get {
                return ResourceManager.GetString("Lua_Memory_Status_Text", resourceCulture);
            }
        }
        
        public static string Lua_Status_Ended {
            get {
                return ResourceManager.GetString("Lua_Status_Ended", resourceCulture);
            }
        }
        
        public static string Lua_Status_EventLoop {
            get {
                return ResourceManager.GetString("Lua_Status_EventLoop", resourceCulture);
            }
        }
        
        public static string Lua_Status_None {
            get {
                return ResourceManager.GetString("Lua_Status_None", resourceCulture);
            }
        }
        
        public static string Lua_Status_Panic {
            get {
                return ResourceManager.GetString("Lua_Status_Panic", resourceCulture);
            }
        }
        
        public static string Lua_Status_Receiving_TempFiles {
            get {
                return ResourceManager.GetString("Lua_Status_Receiving_TempFiles", resourceCulture);
            }
        }
        
        public static string Lua_Status_Running {
            get {
                return ResourceManager.GetString("Lua_Status_Running", resourceCulture);
            }
        }
        
        public static string Lua_Status_Terminating {
            get {
                return ResourceManager.GetString("Lua_Status_Terminating", resourceCulture);
            }
        }
        
        public static string Lua_Status_Text {
            get {
                return ResourceManager.GetString("Lua_Status_Text", resourceCulture);
            }
        }
        
        public static string LuaRunning_FWUpgradeDekinai {
            get {
                return ResourceManager.GetString("LuaRunning_FWUpgradeDekinai", resourceCulture);
            }
        }
        
        public static string LuaScript_Tab_Title {
            get {
                return ResourceManager.GetString("LuaScript_Tab_Title", resourceCulture);
            }
        }
        
        public static string LuaTCP_Connected {
            get {
                return ResourceManager.GetString("LuaTCP_Connected", resourceCulture);
            }
        }
        
        public static string LuaTCP_Disconnected {
            get {
                return ResourceManager.GetString("LuaTCP_Disconnected", resourceCulture);
            }
        }
        
        public static string LuaTCP_Port {
            get {
                return ResourceManager.GetString("LuaTCP_Port", resourceCulture);
            }
        }
        
        public static string LuaTCP_VCP {
            get {
                return ResourceManager.GetString("LuaTCP_VCP", resourceCulture);
            }
        }
        
        public static string MaxMin_TextTitle {
            get {
                return ResourceManager.GetString("MaxMin_TextTitle", resourceCulture);
            }
        }
        
        public static string Model_Text {
            get {
                return ResourceManager.GetString("Model_Text", resourceCulture);
            }
        }
        
        public static string ModuleControl_Text {
            get {
                return ResourceManager.GetString("ModuleControl_Text", resourceCulture);
            }
        }
        
        public static string MouSaishin_Str {
            get {
                return ResourceManager.GetString("MouSaishin_Str", resourceCulture);
            }
        }
        
        public static string NewestVersion_Str {
            get {
                return ResourceManager.GetString("NewestVersion_Str", resourceCulture);
            }
        }
        
        public static string NewFirmwareUpdateHint_str {
            get {
                return ResourceManager.GetString("NewFirmwareUpdateHint_str", resourceCulture);
            }
        }
        
        public static string NoScreenShot {
            get {
                return ResourceManager.GetString("NoScreenShot", resourceCulture);
            }
        }
        
        public static string NotOnlineOfflineRecord_Text {
            get {
                return ResourceManager.GetString("NotOnlineOfflineRecord_Text", resourceCulture);
            }
        }
        
        public static string ObjectAnalysis {
            get {
                return ResourceManager.GetString("ObjectAnalysis", resourceCulture);
            }
        }
        
        public static string ObjectDetailsListView_Label {
            get {
                return ResourceManager.GetString("ObjectDetailsListView_Label", resourceCulture);
            }
        }
        
        public static string ObjectField {
            get {
                return ResourceManager.GetString("ObjectField", resourceCulture);
            }
        }
        
        public static string ObjectValue {
            get {
                return ResourceManager.GetString("ObjectValue", resourceCulture);
            }
        }
        
        public static string OnlineRecord_Text {
            get {
                return ResourceManager.GetString("OnlineRecord_Text", resourceCulture);
            }
        }
        
        public static string OnlineRecordRunning_FWUpgradeDekinai {
            get {
                return ResourceManager.GetString("OnlineRecordRunning_FWUpgradeDekinai", resourceCulture);
            }
        }
        
        public static string Open_ButtonText {
            get {
                return ResourceManager.GetString("Open_ButtonText", resourceCulture);
            }
        }
        
        public static string OutOfRange {
            get {
                return ResourceManager.GetString("OutOfRange", resourceCulture);
            }
        }
        
        public static string PD_Listen_Tab {
            get {
                return ResourceManager.GetString("PD_Listen_Tab", resourceCulture);
            }
        }
        
        public static string PD_Listener_Control_Text {
            get {
                return ResourceManager.GetString("PD_Listener_Control_Text", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketDetailListView_Analysis_Header {
            get {
                return ResourceManager.GetString("PD_Listener_PacketDetailListView_Analysis_Header", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketDetailListView_Data_Header {
            get {
                return ResourceManager.GetString("PD_Listener_PacketDetailListView_Data_Header", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketDetailListView_Label_Text {
            get {
                return ResourceManager.GetString("PD_Listener_PacketDetailListView_Label_Text", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketDetailListView_Object_Header {
            get {
                return ResourceManager.GetString("PD_Listener_PacketDetailListView_Object_Header", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketListView_BusInfo_Header {
            get {
                return ResourceManager.GetString("PD_Listener_PacketListView_BusInfo_Header", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketListView_Digest_Header {
            get {
                return ResourceManager.GetString("PD_Listener_PacketListView_Digest_Header", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketListView_Label_Text {
            get {
                return ResourceManager.GetString("PD_Listener_PacketListView_Label_Text", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketListView_MessageType_Header {
            get {
                return ResourceManager.GetString("PD_Listener_PacketListView_MessageType_Header", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketListView_Number_Header {
            get {
                return ResourceManager.GetString("PD_Listener_PacketListView_Number_Header", resourceCulture);
            }
        }
        
        public static string PD_Listener_PacketListView_Time_Header {
            get {
                return ResourceManager.GetString("PD_Listener_PacketListView_Time_Header", resourceCulture);
            }
        }
        
        public static string PlatformVoltageSprintf_Str {
            get {
                return ResourceManager.GetString("PlatformVoltageSprintf_Str", resourceCulture);
            }
        }
        
        public static string Prime_Control_Text {
            get {
                return ResourceManager.GetString("Prime_Control_Text", resourceCulture);
            }
        }
        
        public static string PrimeHardwareVersion_Text {
            get {
                return ResourceManager.GetString("PrimeHardwareVersion_Text", resourceCulture);
            }
        }
        
        public static string PrimeSoftwareVersion_Text {
            get {
                return ResourceManager.GetString("PrimeSoftwareVersion_Text", resourceCulture);
            }
        }
        
        public static string ProtocolStack_Tab_Title {
            get {
                return ResourceManager.GetString("ProtocolStack_Tab_Title", resourceCulture);
            }
        }
        
        public static string RampUpModeParamError {
            get {
                return ResourceManager.GetString("RampUpModeParamError", resourceCulture);
            }
        }
        
        public static string RampUpTest_Cutoff {
            get {
                return ResourceManager.GetString("RampUpTest_Cutoff", resourceCulture);
            }
        }
        
        public static string RampUpTest_Finished {
            get {
                return ResourceManager.GetString("RampUpTest_Finished", resourceCulture);
            }
        }
        
        public static string RawDataTextbox_Label {
            get {
                return ResourceManager.GetString("RawDataTextbox_Label", resourceCulture);
            }
        }
        
        public static string Record_Enabled_Text {
            get {
                return ResourceManager.GetString("Record_Enabled_Text", resourceCulture);
            }
        }
        
        public static string RecordItem_Text {
            get {
                return ResourceManager.GetString("RecordItem_Text", resourceCulture);
            }
        }
        
        public static string RunningMode_Text {
            get {
                return ResourceManager.GetString("RunningMode_Text", resourceCulture);
            }
        }
        
        public static string SampleRate_Text {
            get {
                return ResourceManager.GetString("SampleRate_Text", resourceCulture);
            }
        }
        
        public static string SaveButton_Text {
            get {
                return ResourceManager.GetString("SaveButton_Text", resourceCulture);
            }
        }
        
        public static string ScaleToZero_Text {
            get {
                return ResourceManager.GetString("ScaleToZero_Text", resourceCulture);
            }
        }
        
        public static string ScreenShot_Text {
            get {
                return ResourceManager.GetString("ScreenShot_Text", resourceCulture);
            }
        }
        
        public static string SensorData {
            get {
                return ResourceManager.GetString("SensorData", resourceCulture);
            }
        }
        
        public static string SerialNo_Text {
            get {
                return ResourceManager.GetString("SerialNo_Text", resourceCulture);
            }
        }
        
        public static string SingleShot_Time_Text {
            get {
                return ResourceManager.GetString("SingleShot_Time_Text", resourceCulture);
            }
        }
        
        public static string Start_Condition_I_MoreThan_Text {
            get {
                return ResourceManager.GetString("Start_Condition_I_MoreThan_Text", resourceCulture);
            }
        }
        
        public static string Stop_Condition_I_Less_Than_Text {
            get {
                return ResourceManager.GetString("Stop_Condition_I_Less_Than_Text", resourceCulture);
            }
        }
        
        public static string Stop_Confirm_Time {
            get {
                return ResourceManager.GetString("Stop_Confirm_Time", resourceCulture);
            }
        }
        
        public static string SummaryData_NoRecord {
            get {
                return ResourceManager.GetString("SummaryData_NoRecord", resourceCulture);
            }
        }
        
        public static string SummaryData_Str {
            get {
                return ResourceManager.GetString("SummaryData_Str", resourceCulture);
            }
        }
        
        public static string System_Memory_Text {
            get {
                return ResourceManager.GetString("System_Memory_Text", resourceCulture);
            }
        }
        
        public static string System_Tab_Title {
            get {
                return ResourceManager.GetString("System_Tab_Title", resourceCulture);
            }
        }
        
        public static string System_Total_Memory_Text {
            get {
                return ResourceManager.GetString("System_Total_Memory_Text", resourceCulture);
            }
        }
        
        public static string System_Total_Memory_WaterMark_Text {
            get {
                return ResourceManager.GetString("System_Total_Memory_WaterMark_Text", resourceCulture);
            }
        }
        
        public static string System_Used_Memory_Text {
            get {
                return ResourceManager.GetString("System_Used_Memory_Text", resourceCulture);
            }
        }
        
        public static string TerminalPageTitle {
            get {
                return ResourceManager.GetString("TerminalPageTitle", resourceCulture);
            }
        }
        
        public static string TimeSprintf_Str {
            get {
                return ResourceManager.GetString("TimeSprintf_Str", resourceCulture);
            }
        }
        
        public static string TimeSyncButton_Text {
            get {
                return ResourceManager.GetString("TimeSyncButton_Text", resourceCulture);
            }
        }
        
        public static string TimeSyncDone {
            get {
                return ResourceManager.GetString("TimeSyncDone", resourceCulture);
            }
        }
        
        public static string TimeTreeView_Text {
            get {
                return ResourceManager.GetString("TimeTreeView_Text", resourceCulture);
            }
        }
        
        public static string Title_Text {
            get {
                return ResourceManager.GetString("Title_Text", resourceCulture);
            }
        }
        
        public static string Trigger_Continous_Text {
            get {
                return ResourceManager.GetString("Trigger_Continous_Text", resourceCulture);
            }
        }
        
        public static string Trigger_Edge_Text {
            get {
                return ResourceManager.GetString("Trigger_Edge_Text", resourceCulture);
            }
        }
        
        public static string Trigger_Fall_Text {
            get {
                return ResourceManager.GetString("Trigger_Fall_Text", resourceCulture);
            }
        }
        
        public static string Trigger_Mode_Text {
            get {
                return ResourceManager.GetString("Trigger_Mode_Text", resourceCulture);
            }
        }
        
        public static string Trigger_Rise_Text {
            get {
                return ResourceManager.GetString("Trigger_Rise_Text", resourceCulture);
            }
        }
        
        public static string Trigger_Single_Text {
            get {
                return ResourceManager.GetString("Trigger_Single_Text", resourceCulture);
            }
        }
        
        public static string Trigger_Text {
            get {
                return ResourceManager.GetString("Trigger_Text", resourceCulture);
            }
        }
        
        public static string UnrecognizedModel {
            get {
                return ResourceManager.GetString("UnrecognizedModel", resourceCulture);
            }
        }
        
        public static string VBUS_Ripple_Tab_Title {
            get {
                return ResourceManager.GetString("VBUS_Ripple_Tab_Title", resourceCulture);
            }
        }
        
        public static string VBUS_Sample_Depth_Text {
            get {
                return ResourceManager.GetString("VBUS_Sample_Depth_Text", resourceCulture);
            }
        }
        
        public static string VBUS_Sample_Rate_Text {
            get {
                return ResourceManager.GetString("VBUS_Sample_Rate_Text", resourceCulture);
            }
        }
        
        public static string VBUS_Sample_Text {
            get {
                return ResourceManager.GetString("VBUS_Sample_Text", resourceCulture);
            }
        }
        
        public static string VBUSRippleRunning_FWUpgradeDekinai {
            get {
                return ResourceManager.GetString("VBUSRippleRunning_FWUpgradeDekinai", resourceCulture);
            }
        }
        
        public static string ViewFullChangeLog_Str {
            get {
                return ResourceManager.GetString("ViewFullChangeLog_Str", resourceCulture);
            }
        }
    }
}
