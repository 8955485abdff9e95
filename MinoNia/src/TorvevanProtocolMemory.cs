/*
 * Drives flash erasing and partition checks on a device through a TorvevanProtocol stack. The two
 * erase methods register a callback under a caller ID, send one request, then loop. The callback
 * copies each incoming packet into a shared buffer and signals; the method reads the header, lets
 * the callback go on, and keeps waiting through ACCEPT replies until DONE arrives. Twenty seconds
 * with no packet, or any other reply type, unregisters the caller and throws. VerifyPartition is a
 * single request that turns a nonzero result code into an exception naming the matching
 * PartitionVerifyResult.
 */
using TorvevanLib;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MinoNia
{
    public class TorvevanProtocolMemory
    {
        public enum MemoriTarget
        {
            ON_CHIP_FLASH_1                           = 0x005A5A5A,
            SPI_FLASH_1                             = 0x00A5A5A5,
        };

        public TorvevanProtocol protocolStack;
        public TorvevanProtocolMemory(TorvevanProtocol p)
        {
            protocolStack = p;
        }

        /// <summary>
        /// A handshake pair: WaitHandle says a packet is in the buffer, and WaitDoneHandle says the
        /// method has read its header. This way the callback does not overwrite the buffer before
        /// it is read.
        /// </summary>
        SemaphoreSlim EraseEventWaitHandle;
        SemaphoreSlim EraseEventWaitDoneHandle;
        private async void EraseCallback(byte[] packet)
        {
            // On the first packet ever, the handle is null, so there is no wait. After a finished
            // Erase the method has already released it, so the next call's first packet passes at
            // once.
            if (EraseEventWaitDoneHandle != null)
            {
                if (!await EraseEventWaitDoneHandle.WaitAsync(20000)) protocolStack.ThrowReplyTimeout("EraseEventWaitDoneHandle");
            }
            // The destination is 4096 bytes, so a longer packet makes CopyTo throw.
            packet.CopyTo(EraseCallBackPacket, 0);
            // A fresh handle with count 0, released by the method only after it has read this
            // packet's header.
            EraseEventWaitDoneHandle = new SemaphoreSlim(0, 1);
            EraseEventWaitHandle.Release();
        }
        volatile byte[] EraseCallBackPacket;
        public async Task<bool> Erase(int startBlock, int endBlock, MemoriTarget memoryTarget)
        {
            // The callback is registered before the request is sent, so replies arriving right
            // after the send have a handler.
            TorvevanProtocol.CallerDescriptor.Callback_t callback = EraseCallback;
            EraseCallBackPacket = new byte[4096];
            int callerID = protocolStack.RegisterCaller(callback, "Erase caller");
            // Created before the request is written, so the callback's Release always has a
            // target.
            EraseEventWaitHandle = new SemaphoreSlim(0, 1);
            await protocolStack.WriteRequestMessage((uint)callerID, TorvevanProtocol.Request.ERASE_FLASH_BLOCK_RANGE, (uint)startBlock, (uint)endBlock, (uint)memoryTarget);
            while (true)
            {
                if (!await EraseEventWaitHandle.WaitAsync(20000))
                {
                    protocolStack.UnregisterCaller(callerID);
                    protocolStack.ThrowReplyTimeout("Erase");
                }
                else
                {
                    uint header = TorvevanProtocol.GetPacketHeader(EraseCallBackPacket);
                    // Released before the reply type is checked, so the callback for the next
                    // packet can go on even on the paths that end the loop.
                    EraseEventWaitDoneHandle.Release();
                    // ACCEPT only keeps the loop waiting; DONE ends it, and any other header
                    // fails.
                    if (TorvevanProtocol.IsRequestReplyType(header, TorvevanProtocol.RequestReply.DONE))
                    {
                        break;
                    }
                    else if (!TorvevanProtocol.IsRequestReplyType(header, TorvevanProtocol.RequestReply.ACCEPT))
                    {
                        protocolStack.UnregisterCaller(callerID);
                        protocolStack.ThrowUnexpectedReply("Erase", EraseCallBackPacket);
                    }
                }
            }
            protocolStack.UnregisterCaller(callerID);
            return true;
        }

        SemaphoreSlim EraseSectorEventWaitHandle;
        SemaphoreSlim EraseSectorEventWaitDoneHandle;
        /// <summary>
        /// Same handshake as EraseCallback, but on its own fields; a timeout here throws a plain
        /// Exception instead of going through the stack.
        /// </summary>
        private async void EraseSectorCallback(byte[] packet)
        {
            if (EraseSectorEventWaitDoneHandle != null)
            {
                if (!await EraseSectorEventWaitDoneHandle.WaitAsync(20000)) throw (new Exception("Wait for EraseSectorEventWaitDoneHandle timeout"));
            }
            packet.CopyTo(EraseSectorCallBackPacket, 0);
            EraseSectorEventWaitDoneHandle = new SemaphoreSlim(0, 1);
            EraseSectorEventWaitHandle.Release();
        }
        volatile byte[] EraseSectorCallBackPacket;
        /// <summary>
        /// Follows the same register, send and loop sequence as Erase, using its own callback,
        /// buffer and semaphores, with the sector-range request.
        /// </summary>
        public async Task<bool> EraseSector(int startBlock, int endBlock, MemoriTarget memoryTarget)
        {
            TorvevanProtocol.CallerDescriptor.Callback_t callback = EraseSectorCallback;
            EraseSectorCallBackPacket = new byte[4096];
            int callerID = protocolStack.RegisterCaller(callback, "EraseSector caller");
            EraseSectorEventWaitHandle = new SemaphoreSlim(0, 1);
            await protocolStack.WriteRequestMessage((uint)callerID, TorvevanProtocol.Request.ERASE_SECTOR_RANGE, (uint)startBlock, (uint)endBlock, (uint)memoryTarget);
            while (true)
            {
                if (!await EraseSectorEventWaitHandle.WaitAsync(20000))
                {
                    protocolStack.UnregisterCaller(callerID);
                    protocolStack.ThrowReplyTimeout("EraseSector");
                }
                else
                {
                    uint header = TorvevanProtocol.GetPacketHeader(EraseSectorCallBackPacket);
                    EraseSectorEventWaitDoneHandle.Release();
                    if (TorvevanProtocol.IsRequestReplyType(header, TorvevanProtocol.RequestReply.DONE))
                    {
                        break;
                    }
                    else if (!TorvevanProtocol.IsRequestReplyType(header, TorvevanProtocol.RequestReply.ACCEPT))
                    {
                        protocolStack.UnregisterCaller(callerID);
                        protocolStack.ThrowUnexpectedReply("EraseSector", EraseSectorCallBackPacket);
                    }
                }
            }
            protocolStack.UnregisterCaller(callerID);
            return true;
        }
        public enum PartitionVerifyResult
        {
            PartitionVerify_Result_O_K = 0,
            PartitionVerify_Result_NG = 1,
            PartitionVerify_Result_NotExist = 2,
            PartitionVerify_Result_Unsupported_Media = 3,
            PartitionVerify_Result_EndNG = 4,
            PartitionVerify_Result_InvalidTargetDevice = 5,
            PartitionVerify_Result_InvalidHardwareVersion = 6,
        }
        /// <summary>
        /// The device returns an RTVAL code in which 0 means the partition passed. For example, 2
        /// throws with "PartitionVerify_Result_NotExist" in the message, and a code outside the
        /// enum shows as its number.
        /// </summary>
        public async Task<bool> VerifyPartition(int startAddr, int endAddr, uint xor, MemoriTarget target, TorvevanProtocol.PartitionMokuteki mokuteki)
        {
            TorvevanProtocol.GeneralRequestResult result = await protocolStack.GeneralRequest("VerifyPartition", TorvevanProtocol.Request.VERIFY_SECTOR_PARTITION, (uint)startAddr, (uint)endAddr, xor, (uint)target, (uint)mokuteki);
            uint header = TorvevanProtocol.GetPacketHeader(result.Reply);
            if (TorvevanProtocol.IsRequestReplyType(header, TorvevanProtocol.RequestReply.RTVAL))
            {
                uint rtval = TorvevanProtocol.ReadUInt32FromByteArray(result.Reply, 9);
                if (rtval != 0)
                {
                    throw new Exception("VerifyPartition: Remote:「" + ((PartitionVerifyResult)rtval).ToString() + "」");
                }
            }
            else
            {
                protocolStack.ThrowUnexpectedReply("VerifyPartition", result.Reply);
            }
            return true;
        }


    }
}
