/*
 * Decodes periodic USB meter packets and starts or retunes their reporting through the shared
 * protocol stack. Parse chooses the 32-byte or the 24-byte layout by the target protocol version
 * and returns a USBMeterData_t in both cases. MeterDataReport_Setup installs an internal callback,
 * sends the reporting period and waits for the reply that callback flags. Once the device accepts,
 * the same caller ID is switched to the user's callback, so later reports go there. The caller ID
 * is kept, so a later call with editParam set can change the period without registering again.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace TorvevanLib
{
    public class TorvevanProtocolMeterData
    {
        public TorvevanProtocolMeterData(TorvevanProtocol p)
        {
            this.protocolStack = p;
        }
        public USBMeterData_t Parse(byte[] packet)
        {
            var usbMeterData = new USBMeterData_t();
            // Devices below ProtocolVersion (0x2AF8) send the 32-byte layout with power included;
            // newer ones send 24 bytes with signed current and no power.
            if (this.protocolStack.TargetProtocolVersion < TorvevanProtocol.ProtocolVersion)
            {
                var packetConverter = new ByteStructConverter();
                // The payload starts at byte 9, and 32 bytes cover every field of USBMeterData_t
                // up to PacketTime at 0x18.
                var BytesToBeConverted = packet.Skip(9).Take(32).ToArray();
                usbMeterData = (USBMeterData_t)packetConverter.BytesToStruct(BytesToBeConverted, usbMeterData.GetType());
            }
            else
            {
                var packetConverter = new ByteStructConverter();
                // The 24 bytes match USBMeterData2_t, whose 8-byte PacketTime at 0x10 ends at
                // 0x18.
                var BytesToBeConverted = packet.Skip(9).Take(24).ToArray();
                var meterDataTmp = (USBMeterData2_t)packetConverter.BytesToStruct(BytesToBeConverted, typeof(USBMeterData2_t));
                // The sign of the current is dropped and power is rebuilt from it: 5.0 V with -2.0
                // A gives Current 2.0 and Power 10.0.
                usbMeterData.Current = System.Math.Abs(meterDataTmp.Current_UnAbsed);
                usbMeterData.VoltageDP = meterDataTmp.VoltageDP;
                usbMeterData.VoltageDM = meterDataTmp.VoltageDM;
                usbMeterData.Voltage = meterDataTmp.Voltage;
                usbMeterData.Power = usbMeterData.Current * usbMeterData.Voltage;
                usbMeterData.PacketTime = meterDataTmp.PacketTime;
            }
            return usbMeterData;
        }
        private void ReportMeterDataRequestReplyCallback(byte[] packet)
        {
            // Once the awaited reply has been taken, later packets are ignored until the next
            // setup clears the flag, so the captured reply is not overwritten.
            if (this.ReportMeterDataRequestReplyCallback_done)
            {
                return;
            }
            packet.CopyTo(this.ReportMeterDataRequestReply, 0);
            // Only a packet with byte 5 equal to 0 ends the wait, and only while a wait handle
            // exists. Other packets are copied but release nothing.
            if (this.MeterDataReportEventWaitHandle != null && packet[5] == 0)
            {
                ReportMeterDataRequestReplyCallback_done = true;
                this.MeterDataReportEventWaitHandle.Release();
            }
        }
        /// <summary>
        /// 设定回调时间。
        /// </summary>
        /// <param name="period">回调间隔</param>
        /// <param name="callback">回调函数</param>
        public async System.Threading.Tasks.Task MeterDataReport_Setup(uint period, TorvevanProtocol.CallerDescriptor.Callback_t callback, bool editParam)
        {
            int caller_ID;
            this.ReportMeterDataRequestReplyCallback_done = false;
            // A fresh setup registers a new caller. Editing reuses the stored ID and points it
            // back at the internal callback, so the reply to the new period is captured.
            if (!editParam)
            {
                caller_ID = this.protocolStack.RegisterCaller(ReportMeterDataRequestReplyCallback, "MeterDataReport caller");
            }
            else
            {
                caller_ID = this.CallerID;
                this.protocolStack.ChangeCallerCallback(CallerID, ReportMeterDataRequestReplyCallback);
            }
            // Created just before the request is written, so the reply's Release has a handle to
            // signal. The wait below allows 20000 ms.
            this.MeterDataReportEventWaitHandle = new System.Threading.SemaphoreSlim(0, 1);
            await this.protocolStack.WriteRequestMessage((uint)caller_ID, TorvevanProtocol.Request.REPORT_METER_DATA_PERIOD, new uint[] { period });
            if (!await MeterDataReportEventWaitHandle.WaitAsync(20000))
            {
                this.protocolStack.ThrowReplyTimeout("REPORT_METER_DATA_PERIOD");
            }
            else if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(this.ReportMeterDataRequestReply), TorvevanProtocol.RequestReply.ACCEPT))
            {
                this.protocolStack.ThrowUnexpectedReply("REPORT_METER_DATA_PERIOD", this.ReportMeterDataRequestReply);
            }
            else
            {
                // The user's callback takes over the caller ID only after an ACCEPT reply.
                this.protocolStack.ChangeCallerCallback(caller_ID, callback);
            }
            this.MeterDataReportEventWaitHandle = null;
            // Both failure branches throw first, so only accepted setups are stored.
            this.CallerID = (ushort)caller_ID;
        }
        /// <summary>
        /// The 32-byte layout sent by older devices, which is also the type Parse returns.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public class USBMeterData_t
        {
            [FieldOffset(0x00)] public float Voltage;
            [FieldOffset(0x04)] public float Current;
            [FieldOffset(0x08)] public float Power;
            [FieldOffset(0x0c)] public float VoltageDP;
            [FieldOffset(0x10)] public float VoltageDM;
            /// <summary>
            /// 未取绝对值的电流。
            /// </summary>
            [FieldOffset(0x14)] public float Current_UnAbsed;
            [FieldOffset(0x18)] public ulong PacketTime;
        };
        [StructLayout(LayoutKind.Explicit)]
        public class USBMeterData2_t
        {
            [FieldOffset(0x00)] public float Voltage;
            [FieldOffset(0x04)] public float Current_UnAbsed;
            [FieldOffset(0x08)] public float VoltageDP;
            [FieldOffset(0x0c)] public float VoltageDM;
            [FieldOffset(0x10)] public ulong PacketTime;
        };
        private byte[] ReportMeterDataRequestReply = new byte[4096];
        private System.Threading.SemaphoreSlim MeterDataReportEventWaitHandle;
        private TorvevanProtocol protocolStack;
        /// <summary>
        /// Held as 16 bits, so the caller ID is truncated by the ushort cast when stored.
        /// </summary>
        private ushort CallerID;
        private bool ReportMeterDataRequestReplyCallback_done;
    }
}
