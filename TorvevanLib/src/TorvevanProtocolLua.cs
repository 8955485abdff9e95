/*
 * Runs Lua source on the device and controls a running script through the shared protocol stack.
 * Execute_Lua_Programme uploads the UTF-8 bytes in three phases, and each phase needs a DONE
 * reply. It first asks for a buffer of the full length, then writes chunks of at most 256 bytes,
 * then asks for execution. LuaPutCharHandler_Setup registers a callback for the script's output
 * characters. Lua_MOSI sends input bytes and LuaTerminateCommand stops execution; these two expect
 * ACCEPT rather than DONE.
 */
namespace TorvevanLib
{

    public class TorvevanProtocolLua
    {
        public TorvevanProtocolLua(TorvevanProtocol p)
        {
            this.protocolStack = p;
        }
        /// <summary>
        /// 执行Lua程序。
        /// </summary>
        /// <param name="executeContent">送去执行的Lua程序</param>
        public async System.Threading.Tasks.Task Execute_Lua_Programme(string executeContent)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(executeContent);
            int byteRemaining = bytes.Length;
            int source_p = 0;
            // The device buffer is sized from the encoded byte count, so each multi-byte UTF-8
            // character counts with all its bytes.
            var reply = await this.protocolStack.GeneralRequest("Execute_Lua_Programme", TorvevanProtocol.Request.CREATE_LUA_BUFFER, new uint[] { (uint)bytes.Length });
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.DONE))
            {
                this.protocolStack.ThrowUnexpectedReply("Execute_Lua_Programme", reply.Reply);
            }
            while (true)
            {
                // A 600-byte script goes out as chunks of 256, 256 and 88 bytes. An empty script
                // skips the loop and goes straight to execution.
                int byteToSend = byteRemaining > 0x100 ? 0x100 : byteRemaining;
                if (byteToSend == 0) break;
                // Word 0 holds the byte count and the data starts at byte offset 4. byteToSend/4 +
                // 2 words always leave room: 256 bytes need 66 words (264 bytes), and 10 bytes
                // need 4 words (16 bytes).
                var chunk = new uint[byteToSend / 4 + 2];
                chunk[0] = (uint)byteToSend;
                System.Buffer.BlockCopy(bytes, source_p, chunk, 4, byteToSend);
                reply = await this.protocolStack.GeneralRequest("Execute_Lua_Programme", TorvevanProtocol.Request.WRITE_LUA_BUFFER, chunk);
                if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.DONE))
                {
                    this.protocolStack.ThrowUnexpectedReply("Execute_Lua_Programme: WRITE_LUA_BUFFER", reply.Reply);
                }
                // The offsets advance only after the chunk's DONE check, so chunks reach the
                // device in order.
                source_p += byteToSend;
                byteRemaining -= byteToSend;
            }
            reply = await this.protocolStack.GeneralRequest("Execute_Lua_Programme", TorvevanProtocol.Request.EXECUTE_LUA_BUFFER, new uint[] { });
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.DONE))
            {
                this.protocolStack.ThrowUnexpectedReply("Execute_Lua_Programme: EXECUTE_LUA_BUFFER", reply.Reply);
            }
        }
        /// <summary>
        /// 注册Lua fputc回调。
        /// </summary>
        /// <param name="callback">Lua写字符回调</param>
        public async System.Threading.Tasks.Task<int> LuaPutCharHandler_Setup(TorvevanProtocol.CallerDescriptor.Callback_t callback)
        {
            var reply = await this.protocolStack.GeneralRequest("LuaPutCharHandler_Setup",
                TorvevanProtocol.Request.REGISTER_LUA_FPUTC,
                new uint[] { },
                callback);
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.DONE))
            {
                this.protocolStack.ThrowUnexpectedReply("LuaPutCharHandler_Setup", reply.Reply);
            }
            // This is the caller ID that GeneralRequest assigned to the callback.
            return reply.CallerID;
        }
        /// <summary>
        /// 终止Lua程序执行。
        /// </summary>
        public async System.Threading.Tasks.Task LuaTerminateCommand()
        {
            var reply = await this.protocolStack.GeneralRequest("LuaTerminateCommand", TorvevanProtocol.Request.TERMINATE_LUA_PROGRAMME, new uint[] { });
            // Termination is acknowledged with ACCEPT, not DONE.
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.ACCEPT))
            {
                this.protocolStack.ThrowUnexpectedReply("LuaTerminateCommand", reply.Reply);
            }
        }
        /// <summary>
        /// Lua标准输入控制。
        /// </summary>
        /// <param name="content">字节流内容</param>
        public async System.Threading.Tasks.Task Lua_MOSI(byte[] content)
        {
            // The byte count goes in the upper 16 bits of the first word, so 5 bytes give
            // 0x00050000.
            uint dataHeader = (uint)(content.Length << 16);
            // Makes room for the header word, the data rounded up to whole words and three spare
            // words. For 5 bytes that is 2 + 4 = 6 words, with the data at byte offsets 4–8.
            var packetArg = new uint[(content.Length + 3) / 4 + 4];
            packetArg[0] = dataHeader;
            System.Buffer.BlockCopy(content, 0, packetArg, 4, content.Length);
            var reply = await this.protocolStack.GeneralRequest("Lua_MISO", TorvevanProtocol.Request.LUA_MOSI, packetArg);
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.ACCEPT))
            {
                this.protocolStack.ThrowUnexpectedReply("LuaTerminateCommand", reply.Reply);
            }
        }
        private TorvevanProtocol protocolStack;
    }
}
