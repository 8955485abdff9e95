/*
 * Starts or stops the device's PD listener through the shared protocol stack. A non-null callback
 * sends START_PD_LISTENER with the callback attached. Null sends END_PD_LISTENER and then
 * unregisters the caller stored by the earlier start. Both require a DONE reply.
 */
namespace TorvevanLib
{
    public class TorvevanProtocolPDListener
    {
        public TorvevanProtocolPDListener(TorvevanProtocol p)
        {
            this.protocolStack = p;
        }
        public async System.Threading.Tasks.Task PDListenerHandler_Setup(TorvevanProtocol.CallerDescriptor.Callback_t callback)
        {
            TorvevanProtocol.GeneralRequestResult reply;
            if (callback != null)
            {
                reply = await this.protocolStack.GeneralRequest("PDListenerHandler_Setup",
                    TorvevanProtocol.Request.START_PD_LISTENER,
                    new uint[] { },
                    callback);
            }
            else
            {
                reply = await this.protocolStack.GeneralRequest("PDListenerHandler_Setup",
                    TorvevanProtocol.Request.END_PD_LISTENER,
                    new uint[] { });
            }
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.DONE))
            {
                this.protocolStack.ThrowUnexpectedReply("PDListenerHandler_Setup", reply.Reply);
            }
            if (callback == null)
            {
                // Uses the ID stored by the previous call, before it is overwritten below.
                this.protocolStack.UnregisterCaller(CallerID);
            }
            // The stored ID is the one the next stop call will unregister.
            this.CallerID = reply.CallerID;
        }
        private TorvevanProtocol protocolStack;
        private int CallerID;
    }
}
