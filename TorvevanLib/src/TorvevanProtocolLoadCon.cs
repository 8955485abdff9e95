/*
 * Wraps the device's load-controller request over the shared protocol stack and defines the codes
 * and records it uses. LoadConCommand puts the command code in front of the arguments and returns
 * the raw reply. GetLoadConInfo builds on it and decodes the payload into a LoadConInfoReport.
 * LoadConReporter_Setup passes a callback for status reports and checks for a DONE reply. The
 * nested enums and LoadConReport_t give the command codes, status values and the 12-byte report
 * layout.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace TorvevanLib
{
    public class TorvevanProtocolLoadCon
    {
        public TorvevanProtocolLoadCon(TorvevanProtocol p)
        {
            this.protocolStack = p;
        }
        public async System.Threading.Tasks.Task<byte[]> LoadConCommand(LoadConCommandType requestType, params uint[] requestArgs)
        {
            // The command code becomes the first argument: LOADCON_CMD_INFO with no extras sends
            // {20}, and LOADCON_CMD_SETUP with 5 sends {17, 5}. The reply type is not checked
            // here.
            var reply = await this.protocolStack.GeneralRequest("LoadConCommand",
                TorvevanProtocol.Request.LOADCON_COMMAND,
                new uint[] { (uint)requestType }.Concat(requestArgs).ToArray());
            return reply.Reply;
        }
        public async System.Threading.Tasks.Task<int> LoadConReporter_Setup(TorvevanProtocol.CallerDescriptor.Callback_t callback, bool enable)
        {
            // Sends {22, 1} to enable or {22, 0} to disable, and hands the callback to
            // GeneralRequest, whose caller ID is returned.
            var reply = await this.protocolStack.GeneralRequest("LoadConReporter_Setup",
                TorvevanProtocol.Request.LOADCON_COMMAND,
                new uint[] { (uint)LoadConCommandType.LOADCON_CMD_STATUS_REPORT, enable ? 1u : 0u },
                callback);
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.DONE))
            {
                this.protocolStack.ThrowUnexpectedReply("LoadConReporter_Setup", reply.Reply);
            }
            return reply.CallerID;
        }
        public async System.Threading.Tasks.Task<TorvevanProtocol.LoadConInfoReport> GetLoadConInfo()
        {
            var lcir = new TorvevanProtocol.LoadConInfoReport();
            byte[] packet = await LoadConCommand(LoadConCommandType.LOADCON_CMD_INFO, new uint[] { });
            // Only an RTVAL reply is decoded; any other reply leaves the default-constructed
            // report to be returned.
            if (TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(packet), TorvevanProtocol.RequestReply.RTVAL))
            {
                // The payload starts at byte 9, after the header, and 28 bytes are taken for the
                // report.
                var BytesToBeConverted = packet.Skip(9).Take(28).ToArray();
                lcir = (TorvevanProtocol.LoadConInfoReport)
                    new ByteStructConverter().BytesToStruct(BytesToBeConverted, typeof(TorvevanProtocol.LoadConInfoReport));
            }
            return lcir;
        }

        public enum LoadConCommandType
        {
            LOADCON_CMD_OPEN = 165,
            LOADCON_CMD_CLOSE = 90,

            LOADCON_CMD_SETUP = 17,
            LOADCON_CMD_TURNON = 18,
            LOADCON_CMD_TURNOFF = 19,
            LOADCON_CMD_INFO = 20,
            LOADCON_CMD_STATUS = 21,
            LOADCON_CMD_STATUS_REPORT = 22,
        }

        /// <summary>
        /// Fixed 12-byte layout read by field offset: a status word followed by two floats.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public class LoadConReport_t
        {
            [FieldOffset(0x00)] public uint PrimeStatus;
            [FieldOffset(0x04)] public float TemperatureCore;
            [FieldOffset(0x08)] public float TemperatureExt;
        }

        public enum LoadConPrimeStatus : int
        {
            /// <summary>
            /// Members after Idle count up from 0, so Running is 2 and OverTemperatureProtected is
            /// 7.
            /// </summary>
            Idle = 0,
            TurnOnRequested,
            Running,
            TurnOffRequested,
            Low_Voltage_Pause,
            Adjust_Failure,
            OverPowerProtected,
            OverTemperatureProtected,
        }

        public enum LoadConStatus : int
        {
            NoDeviceFound = 0x00,
            Ready = 0x01,
            E0x00CheckFailure = 0x02,
            UnsupportedProtocol = 0x03,
            UnsupportedModel = 0x04,
            NotApplication = 0x05,
            NoLoadDesc = 0x06,
            ReadDescFailed = 0x07,
            MFD_NotReadable = 0x08,
            MFD_SubClass_Unsupported = 0x09,
            PrimeInfoError = 0x0a,
            NoFan = 0x0b,
            NoTCore = 0x0c,
            NoOP_Mode = 0x0d,
            ReadFanDescFailed = 0x0E,
            Fan_MFD_NotReadable = 0x0F,
            Fan_PrimeInfo_Error = 0x10,
            Fan_NoOP_Mode = 0x11,
        }

        public enum LoadMode : int
        {
            ConstantCurrent,
            ConstantPower,
            StepUp,
            /// <summary>
            /// None is 0xFF (255), set apart from the 0–2 run of the other modes.
            /// </summary>
            None = 0xff,
        }

        private TorvevanProtocol protocolStack;
    }
}
