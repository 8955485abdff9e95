/*
 * Reads a VBUS ripple capture and the ripple frequency from the device through the shared protocol
 * stack. ReadVBUSRipple registers ReadVBUSRippleRequestReplyCallback, sizes a sample buffer, sends
 * READ_VBUS_RIPPLE with the speed and the count, and waits up to 10 s. The callback tracks the
 * reply codes, appends STREAM payloads to the buffer and releases the wait on DONE.
 * ReadVBUSRippleResult returns a clone of the filled buffer. ReadVBUSRippleFreq is a single
 * request whose RTVAL reply carries the value.
 */
using System;
using System.Threading.Tasks;

namespace TorvevanLib
{
    public class TorvevanProtocolVBUSRipple
    {
        public TorvevanProtocolVBUSRipple(TorvevanProtocol p)
        {
            this.protocolStack = p;
        }
        private void ReadVBUSRippleRequestReplyCallback(byte[] packet)
        {
            // The reply code is the header's low byte; codes not listed below leave the stage
            // unchanged.
            var reply = (TorvevanProtocol.RequestReply)(TorvevanProtocol.GetPacketHeader(packet) & 0xFF);
            switch (reply)
            {
                case TorvevanProtocol.RequestReply.ACCEPT:
                    this.ReadVBUSRippleStage = Read_VBUSRippleStage.ACCEPTED;
                    break;
                case TorvevanProtocol.RequestReply.INVALID_ARGUMENT:
                    this.ReadVBUSRippleStage = Read_VBUSRippleStage.INVALID_ARGUMENT;
                    break;
                case TorvevanProtocol.RequestReply.DONE:
                    this.ReadVBUSRippleStage = Read_VBUSRippleStage.DONE;
                    // The write position goes back to 0 before the waiting ReadVBUSRipple is
                    // released.
                    this.VBUS_Sample_Write_p = 0;
                    this.ReadVBUSRippleEventWaitHandle.Release();
                    break;
                case TorvevanProtocol.RequestReply.STREAM:
                    this.ReadVBUSRippleStage = Read_VBUSRippleStage.STREAMING;
                    // GetPacketLength minus 4 gives the payload size, so a length of 132 copies
                    // 128 bytes starting at byte 9.
                    UInt32 length = TorvevanProtocol.GetPacketLength(packet) - 4;
                    // Stops at the end of the payload, the end of the received array or a full
                    // buffer, so surplus bytes are dropped.
                    for (int readFrom = 9;
                        readFrom < 9 + length && readFrom < packet.Length && this.VBUS_Sample_Write_p < this.VBUS_Sample.Length;
                        readFrom++)
                    {
                        this.VBUS_Sample[this.VBUS_Sample_Write_p] = packet[readFrom];
                        this.VBUS_Sample_Write_p++;
                    }
                    break;
            }
        }
        private async Task<bool> ReadVBUSRipple(uint length, uint speed)
        {
            this.VBUS_Sample_callerID = protocolStack.RegisterCaller(ReadVBUSRippleRequestReplyCallback, "VBUS ripple caller");
            bool success = true;
            this.VBUS_Sample_Write_p = 0;
            // The buffer holds two bytes per counted entry, so length 1000 gives 2000 bytes.
            this.VBUS_Sample = new byte[length * 2];
            /* 重置事件指示 */
            this.ReadVBUSRippleEventWaitHandle = new System.Threading.SemaphoreSlim(0, 1);
            this.ReadVBUSRippleStage = Read_VBUSRippleStage.NONE;
            // The arguments go in the order {speed, length}.
            await protocolStack.WriteRequestMessage((uint)this.VBUS_Sample_callerID,
                TorvevanProtocol.Request.READ_VBUS_RIPPLE, new uint[] { speed, length });
            this.ReadVBUSRippleStage = Read_VBUSRippleStage.ISSUED;
            // The 10000 ms limit covers the whole capture, from the request to DONE.
            if (!await this.ReadVBUSRippleEventWaitHandle.WaitAsync(10000))
            {
                success = false;
                // On timeout the caller is removed and the exception reports the last stage
                // reached.
                this.protocolStack.UnregisterCaller(this.VBUS_Sample_callerID);
                throw new System.Exception("Read vbus ripple failed, last stage: " + ReadVBUSRippleStage.ToString());
            }
            // The caller is removed on success too, so each read registers a fresh one.
            this.protocolStack.UnregisterCaller(this.VBUS_Sample_callerID);
            /* 释放事件指示 */
            this.ReadVBUSRippleEventWaitHandle = null;
            return success;
        }
        public async System.Threading.Tasks.Task<byte[]> ReadVBUSRippleResult(uint length, uint speed)
        {
            if (!await this.ReadVBUSRipple(length, speed))
            {
                throw new System.Exception("Read VBUS ripple failed.");
            }
            // The clone is independent of the VBUS_Sample field.
            return (byte[])VBUS_Sample.Clone();
        }
        public async System.Threading.Tasks.Task<double> ReadVBUSRippleFreq()
        {
            var reply = await protocolStack.GeneralRequest("ReadVBUSRippleFreq",
                TorvevanProtocol.Request.READ_VBUS_RIPPLE_FREQ,
                new uint[] { });
            if (!TorvevanProtocol.IsRequestReplyType(TorvevanProtocol.GetPacketHeader(reply.Reply), TorvevanProtocol.RequestReply.RTVAL))
            {
                this.protocolStack.ThrowUnexpectedReply("ReadVBUSRippleFreq", reply.Reply);
            }
            // The 32-bit value at byte 9 of the reply is returned as a double without scaling.
            return TorvevanProtocol.ReadUInt32FromByteArray(reply.Reply, 9);
        }
        private enum Read_VBUSRippleStage : int
        {
            NONE = 0,
            ISSUED = 1,
            ACCEPTED = 2,
            INVALID_ARGUMENT,
            DONE,
            STREAMING
        }
        private System.Threading.SemaphoreSlim ReadVBUSRippleEventWaitHandle;
        private TorvevanProtocol protocolStack;
        private int VBUS_Sample_callerID;
        private byte[] VBUS_Sample;
        private int VBUS_Sample_Write_p;
        private Read_VBUSRippleStage ReadVBUSRippleStage;
    }
}
