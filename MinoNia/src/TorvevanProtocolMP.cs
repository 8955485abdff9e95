/*
 * Sends single request/reply commands through a TorvevanProtocol stack's GeneralRequest and checks
 * the reply type before using the reply. EraseInternalMemory expects DONE and returns nothing.
 * CurrentZeroNi, CurrentCalibration and TestDMDP expect RTVAL and read their value from byte 9 of
 * the reply: a float for the first two, a UInt32 for TestDMDP. Any other reply type is passed to
 * ThrowUnexpectedReply with the request's name.
 */
using TorvevanLib;
using System;
using System.Threading.Tasks;

namespace MinoNia
{
    public class TorvevanProtocolMP
    {
        TorvevanProtocol protocolStack;
        public TorvevanProtocolMP(TorvevanProtocol p)
        {
            protocolStack = p;
        }

        /// <summary>
        /// 从芯片中擦除用户设置扇区
        /// </summary>
        public async Task EraseInternalMemory()
        {
            TorvevanProtocol.GeneralRequestResult result = await protocolStack.GeneralRequest("EraseInternalMemory", TorvevanProtocol.Request.FORMAT_INTERNAL);
            // Only the reply header is checked here; a DONE reply carries no value to read.
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(result.Reply), TorvevanProtocol.RequestReply.DONE))
            {
                protocolStack.ThrowUnexpectedReply("EraseInternalMemory", result.Reply);
            }
        }

        /// <summary>
        /// 电流零点
        /// </summary>
        public async Task<float> CurrentZeroNi()
        {
            // The returned float is whatever the device reports; it is not checked here.
            TorvevanProtocol.GeneralRequestResult result = await protocolStack.GeneralRequest("CurrentZeroNi", TorvevanProtocol.Request.CURRENT_TO_ZERO);
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(result.Reply), TorvevanProtocol.RequestReply.RTVAL))
            {
                protocolStack.ThrowUnexpectedReply("CurrentZeroNi", result.Reply);
            }
            return TorvevanProtocol.ReadFloatFromByteArray(result.Reply, 9);
        }

        public async Task<float> CurrentCalibration()
        {
            // Unlike the other requests here, this one passes an extra argument of 2500 to
            // GeneralRequest.
            TorvevanProtocol.GeneralRequestResult result = await protocolStack.GeneralRequest("Current_Cali", TorvevanProtocol.Request.CURRENT_CALIBRATION, 2500);
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(result.Reply), TorvevanProtocol.RequestReply.RTVAL))
            {
                protocolStack.ThrowUnexpectedReply("Current_Cali", result.Reply);
            }
            return TorvevanProtocol.ReadFloatFromByteArray(result.Reply, 9);
        }

        public async Task<uint> TestDMDP()
        {
            TorvevanProtocol.GeneralRequestResult result = await protocolStack.GeneralRequest("TestDMDP", TorvevanProtocol.Request.TEST_DM_DP);
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(result.Reply), TorvevanProtocol.RequestReply.RTVAL))
            {
                protocolStack.ThrowUnexpectedReply("TestDMDP", result.Reply);
            }
            // Same reply offset as the float readers above, but read as an unsigned 32-bit value.
            return TorvevanProtocol.ReadUInt32FromByteArray(result.Reply, 9);
        }
    }
}
