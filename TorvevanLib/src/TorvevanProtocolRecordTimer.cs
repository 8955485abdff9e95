/*
 * Sends a record-timer request with no arguments and tells whether the device answered DONE. The
 * instance method uses its stored protocol stack, and the static overload takes one as a
 * parameter. Both return false for any other reply instead of reporting it through the stack.
 */
using System.Threading.Tasks;

namespace TorvevanLib
{
    public class TorvevanProtocolRecordTimer
    {
        public TorvevanProtocolRecordTimer(TorvevanProtocol p)
        {
            this.protocolStack = p;
        }
        public async Task<bool> RecordTimerCommand(TorvevanProtocol.Request requestType)
        {
            var reply = await this.protocolStack.GeneralRequest("RecordTimerCommand", requestType, new uint[] { });
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.DONE))
            {
                // An unexpected reply is reported only by the return value here.
                return false;
            }
            return true;
        }
        public static async Task<bool> RecordTimerCommand(TorvevanProtocol p, TorvevanProtocol.Request requestType)
        {
            var reply = await p.GeneralRequest("RecordTimerCommand", requestType, new uint[] { });
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.DONE))
            {
                return false;
            }
            return true;
        }
        private TorvevanProtocol protocolStack;
    }
}
