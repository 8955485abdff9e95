/*
 * Sends one fast-charge command to the device through the shared protocol stack and waits for its
 * answer. FastChargeCommand can register FastChargeCommandCallback as a caller, then writes the
 * request and waits on a one-count semaphore. The callback copies the reply into a buffer and
 * releases that semaphore. The reply must be of type DONE, and a timeout or any other reply type
 * goes to the stack's reporting methods. The caller ID is kept for the next call that does not ask
 * for a new one.
 */
namespace TorvevanLib
{
    public class TorvevanProtocolFastCharge
    {
        public TorvevanProtocolFastCharge(TorvevanProtocol p)
        {
            this.protocolStack = p;
        }
        private void FastChargeCommandCallback(byte[] packet)
        {
            // Runs when the stack delivers a reply. The 4096-byte buffer must already exist, and
            // the Release wakes the waiting FastChargeCommand.
            packet.CopyTo(this.FastChargeCommandCallBackPacket, 0);
            this.FastChargeCommandEventWaitHandle.Release();
        }
        public async System.Threading.Tasks.Task FastChargeCommand(uint[] args, bool createDaemon)
        {
            this.FastChargeCommandCallBackPacket = new byte[4096];
            int callerID = this.CallerID;
            if (createDaemon)
            {
                // Without createDaemon, the ID stored by the previous call is reused; before any
                // call that field is 0.
                callerID = this.protocolStack.RegisterCaller(FastChargeCommandCallback, "FastChargeCommand caller");
            }
            /* 创建（重置）事件 */
            this.FastChargeCommandEventWaitHandle = new System.Threading.SemaphoreSlim(0, 1);
            await this.protocolStack.WriteRequestMessage((uint)callerID, TorvevanProtocol.Request.FASTCHARGE_SERVICE_COMMAND, args);
            // Waits up to 6000 ms. The semaphore's maximum count of 1 means the callback may
            // release it only once per command.
            if (!await FastChargeCommandEventWaitHandle.WaitAsync(6000))
            {
                this.protocolStack.ThrowReplyTimeout("FastChargeCommand");
            }
            else
            {
                if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(this.FastChargeCommandCallBackPacket), TorvevanProtocol.RequestReply.DONE))
                {
                    this.protocolStack.ThrowUnexpectedReply("FastChargeCommand", this.FastChargeCommandCallBackPacket);
                }
            }
            /* 释放事件 */
            this.FastChargeCommandEventWaitHandle = null;
            this.FastChargeCommandCallBackPacket = null;
            this.CallerID = callerID;
        }
        public enum FastChargeCommandType : int
        {
            ENTER_MODE = 0x10000000,
            /// <summary>
            /// Members after ENTER_MODE count up by one, so GO_IDLE is 0x10000001 and
            /// CREATE_INTERFACE is 0x10000004.
            /// </summary>
            GO_IDLE,
            SUICIDE,
            CHANGE_VALUE,
            CREATE_INTERFACE,
        }
        public enum FastChargeMode : int
        {
            Release = 0,
            QC_2P0 = 1,
            QC_3P0 = 2,
            PD_Fixed = 3,
            PD_PPS = 4,
            PD_PPS_KeepAlive = 5,
            HUAWEI_SCP = 6,
            HUAWEI_SSCP = 7,
            HUAWEI_FCP = 8,
            SAMSUNG_AFC = 9,
            Value_Update = 10,
            /// <summary>
            /// Values continue from Value_Update (10), so VOOC_STD_MODE is 11 and Mode_Switch is
            /// 14.
            /// </summary>
            VOOC_STD_MODE = Value_Update + 1,
            VOOC_SUPER_MODE = Value_Update + 2,
            Apple2A4 = Value_Update + 3,
            Mode_Switch = Value_Update + 4,
        }
        private volatile byte[] FastChargeCommandCallBackPacket;
        private System.Threading.SemaphoreSlim FastChargeCommandEventWaitHandle = new System.Threading.SemaphoreSlim(0, 1);
        private TorvevanProtocol protocolStack;
        private int CallerID;
    }
}
