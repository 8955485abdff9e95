/*
 * Captures the device screen as raw bytes through the shared protocol stack. Screenshot registers
 * ScreenshotRequestReplyCallback, sizes a buffer, sends SCREENSHOT and waits up to 10 s. The
 * callback follows the reply codes, appends each STREAM payload to the buffer and releases the
 * wait on DONE. The stage field records progress for the timeout message. Screenshot_Take copies
 * the filled buffer out for the caller.
 */
using System;
using System.Threading.Tasks;

namespace TorvevanLib
{
    public class TorvevanProtocolScreenshot
    {
        public TorvevanProtocolScreenshot(TorvevanProtocol p)
        {
            this.protocolStack = p;
        }
        private void ScreenshotRequestReplyCallback(byte[] packet)
        {
            // The reply code is the low byte of the header; codes not listed below leave the stage
            // unchanged.
            var reply = (TorvevanProtocol.RequestReply)(TorvevanProtocol.GetPacketHeader(packet) & 0xFF);
            switch (reply)
            {
                case TorvevanProtocol.RequestReply.ACCEPT:
                    this.ScreenshotStage = ScreenshotStage_t.ACCEPTED;
                    break;
                case TorvevanProtocol.RequestReply.INVALID_ARGUMENT:
                    this.ScreenshotStage = ScreenshotStage_t.INVALID_ARGUMENT;
                    break;
                case TorvevanProtocol.RequestReply.DONE:
                    this.ScreenshotStage = ScreenshotStage_t.DONE;
                    // The write position goes back to 0 before the waiting Screenshot is released.
                    this.Screenshot_Write_p = 0;
                    this.ScreenshotEventWaitHandle.Release();
                    break;
                case TorvevanProtocol.RequestReply.STREAM:
                    ScreenshotStage = ScreenshotStage_t.STREAMING;
                    // The payload length is the packet's length field minus 4, so a length of 260
                    // copies 256 bytes starting at byte 9.
                    UInt32 length = TorvevanProtocol.GetPacketLength(packet) - 4;
                    // Copying stops at the end of the payload, the end of the received array or a
                    // full buffer, so surplus bytes are dropped instead of written past the
                    // buffer.
                    for (int readFrom = 9;
                        readFrom < 9 + length && readFrom < packet.Length && this.Screenshot_Write_p < this.Screenshot_Sample.Length;
                        readFrom++)
                    {
                        this.Screenshot_Sample[this.Screenshot_Write_p] = packet[readFrom];
                        this.Screenshot_Write_p++;
                    }
                    break;
            }
        }
        private async Task<bool> Screenshot(int x, int y, double depth)
        {
            this.Screenshot_callerID = protocolStack.RegisterCaller(ScreenshotRequestReplyCallback, "Screenshot caller");
            bool success = true;
            this.Screenshot_Write_p = 0;
            // The size is width × height × depth, truncated to int: 240 × 240 × 2 gives 115200
            // bytes, and 10 × 10 × 1.5 gives 150.
            this.Screenshot_Sample = new byte[(int)(x * y * depth)];
            /* 重置事件指示 */
            ScreenshotEventWaitHandle = new System.Threading.SemaphoreSlim(0, 1);
            ScreenshotStage = ScreenshotStage_t.NONE;
            await protocolStack.WriteRequestMessage((uint)this.Screenshot_callerID, TorvevanProtocol.Request.SCREENSHOT, new uint[] { });
            ScreenshotStage = ScreenshotStage_t.ISSUED;
            if (!await this.ScreenshotEventWaitHandle.WaitAsync(10000))
            {
                success = false;
                // On timeout the caller is removed and the exception reports the last stage
                // reached.
                this.protocolStack.UnregisterCaller(this.Screenshot_callerID);
                throw new System.Exception("Screenshot failed, last stage: " + ScreenshotStage.ToString());
            }
            this.protocolStack.UnregisterCaller(this.Screenshot_callerID);
            /* 释放事件指示 */
            this.ScreenshotEventWaitHandle = null;
            return success;
        }
        public async System.Threading.Tasks.Task<byte[]> Screenshot_Take(int x, int y, double depth)
        {
            // Returns a separate array, so a later capture that replaces Screenshot_Sample does
            // not change it.
            var bytes = new byte[(int)(x * y * depth)];
            if (!await this.Screenshot(x, y, depth))
            {
                throw new System.Exception("Screenshot failed.");
            }
            Screenshot_Sample.CopyTo(bytes, 0);
            return bytes;
        }
        private enum ScreenshotStage_t : int
        {
            NONE = 0,
            ISSUED = 1,
            ACCEPTED = 2,
            INVALID_ARGUMENT,
            DONE,
            STREAMING
        }
        private System.Threading.SemaphoreSlim ScreenshotEventWaitHandle;
        private TorvevanProtocol protocolStack;
        private int Screenshot_callerID;
        private byte[] Screenshot_Sample;
        private int Screenshot_Write_p;
        private ScreenshotStage_t ScreenshotStage;
    }
}
