/*
 * Streams byte images into a device's SPI flash or on-chip flash over the TorvevanProtocol link.
 * Each write opens a stream session with a WRITE_FLASH_RANGE request and sends the image in
 * 4096-byte slices. After each slice it waits for a SYNC reply that echoes the address reached; it
 * then waits for a final DONE before unregistering its caller. Replies arrive through a registered
 * callback that copies each packet into one shared buffer. A pair of semaphores hands the packets
 * over one at a time, so a new reply is not copied before the previous one has been read.
 */
using MinoNia;
using TorvevanLib;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static MinoNia.MainPage;

namespace MinoNia
{
    class TorvevanProtocolStreamWrite
    {
        MainPage mainPage;
        TorvevanProtocol protocolStack;
        public TorvevanProtocolStreamWrite(MainPage page, TorvevanProtocol p)
        {
            mainPage = page;
            protocolStack = p;
        }

        public enum EncryptType
        {
            Conventional,
            None
        }

        /// <summary>
        /// Receives the absolute address reached after each acknowledged slice.
        /// </summary>
        public delegate void OnAddressCallback(uint addr);

        /// <summary>
        /// Blocks are 0x10000 bytes and the range excludes its end, so blocks 2..3 open 0x20000 to
        /// 0x40000. Only whole 4096-byte slices of content are sent; a trailing remainder under
        /// 4096 is not.
        /// </summary>
        public async Task<bool> WriteSPI_Flash(int startBlock, int endBlock, byte[] content, EncryptType enc, OnAddressCallback onAddressCallback)
        {
            int streamModeCallerID = await this.EnterStreamWriteMode(startBlock * 0x10000, (endBlock + 1) * 0x10000, 4096, TorvevanProtocolMemory.MemoriTarget.SPI_FLASH_1, enc);
            mainPage.pageLog.Write("Stream writer", "SPI flash write mode entered.", PageLog.LogType.Information);

            int writeLength = content.Length;
            for (int i = 0; i < (writeLength / 4096); i++)
            {
                // The LibUSB path checks the reported byte count with a 5000 timeout; the other
                // path writes to targetPort without a count.
                if (mainPage.protocolStack.PresentDriverMode == TorvevanProtocol.DriverMode.LibUSB)
                {
                    int actualWritten;
                    mainPage.protocolStack.targetEndpointWriter.Write(content, 4096 * i, 4096, 5000, out actualWritten);
                    if (actualWritten != 4096)
                        throw new Exception("StreamWrite: Byte count failed.");
                }
                else
                {
                    mainPage.protocolStack.targetPort.Write(content, 4096 * i, 4096);
                }
                UInt32 rtval = await this.WaitForStreamWriteSync();
                // The SYNC must echo the address just past this slice, so slice 0 of block 2
                // expects 0x21000. A mismatch only shows a message box and the loop continues.
                if (rtval != (i + 1) * 4096 + startBlock * 0x10000)
                {
                    System.Windows.MessageBox.Show("SYNC message mismatch: " + string.Format("Exp:{0:X8} Act:{1:X8}", ((i + 1) * 4096 + startBlock * 0x10000), rtval)) ;
                }
                
                if (onAddressCallback!=null)
                    onAddressCallback((uint)((i + 1) * 4096 + startBlock * 0x10000));
            }
            // The device ends the session with DONE, and only then is the caller ID released.
            await this.WaitForStreamWriteDone();
            mainPage.pageLog.Write("Stream writer", "SPI flash write mode exited.", PageLog.LogType.Information);

            mainPage.protocolStack.UnregisterCaller(streamModeCallerID);

            return true;
        }

        /// <summary>
        /// Fills the start, inclusive end and base address of a sector for the given device code
        /// and returns 0. On the first model, sectors 0-3 are 16 KiB, sector 4 is 64 KiB and
        /// sectors 5-7 are 128 KiB from base 0x08000000. Any other sector returns -1 with start and
        /// end untouched, though the base is already set. On the second model, sectors are 8192
        /// bytes from base 0, so sector 3 is 24576..32767. An unknown device code changes nothing
        /// and still returns 0.
        /// </summary>
        int Flash_GetAddrRange(int sector, ref UInt32 addr_start, ref UInt32 addr_end, ref UInt32 addr_base,UInt32 deviceCode)
        {
            switch (deviceCode)
            {
                case SemiConstants.ModelCode_TorvevanHardware:
                    addr_base = 0x08000000;
                    switch (sector)
                    {
                        case 0:
                            addr_start = 0x08000000;
                            addr_end = 0x08003FFF;
                            break;
                        case 1:
                            addr_start = 0x08004000;
                            addr_end = 0x08007FFF;
                            break;
                        case 2:
                            addr_start = 0x08008000;
                            addr_end = 0x0800BFFF;
                            break;
                        case 3:
                            addr_start = 0x0800C000;
                            addr_end = 0x0800FFFF;
                            break;
                        case 4:
                            addr_start = 0x08010000;
                            addr_end = 0x0801FFFF;
                            break;
                        case 5:
                            addr_start = 0x08020000;
                            addr_end = 0x0803FFFF;
                            break;
                        case 6:
                            addr_start = 0x08040000;
                            addr_end = 0x0805FFFF;
                            break;
                        case 7:
                            addr_start = 0x08060000;
                            addr_end = 0x0807FFFF;
                            break;
                        default:
                            return -1;
                    }
                    break;
                case SemiConstants.ModelCode_YK003CHardware:
                    addr_base = 0;
                    addr_start = (uint)sector * 8192;
                    addr_end = (uint)(sector + 1) * 8192 - 1;
                    break;
                default:
                    break;
            }
            return 0;
        }

        public async Task<bool> WriteOnChip_Flash(int startBlock, int endBlock, byte[] content, UInt32 deviceCode,EncryptType enc, OnAddressCallback onAddressCallback)
        {
            UInt32 startAddr=0,stopAddr=0,baseAddr=0;
            UInt32 unusedAddr=0;
            // The start comes from the first sector and the inclusive end from the last; a sector
            // the table rejects leaves that value at 0.
            this.Flash_GetAddrRange(startBlock, ref startAddr, ref unusedAddr,ref baseAddr, deviceCode);
            this.Flash_GetAddrRange(endBlock,ref unusedAddr, ref stopAddr, ref baseAddr , deviceCode);

            // Addresses become base-relative with the end excluded. Sectors 4..5 of the first
            // model give 0x10000..0x40000: 0x30000 bytes in 48 slices.
            startAddr -= baseAddr;
            stopAddr -= baseAddr;
            stopAddr += 1;

            int sliceCount = (int)(stopAddr - startAddr) / 4096;

            // The content must fill the sector span exactly, unlike the SPI writers, which send
            // whatever whole slices the content holds.
            if (content.Length != stopAddr - startAddr)
                throw new Exception("WriteOnChip_Flash: Content length mismatch");

            mainPage.pageLog.Write("Stream writer", "Send on-chip flash erase command", PageLog.LogType.Information);
            int streamModeCallerID = await this.EnterStreamWriteMode((int)startAddr, (int)stopAddr, 4096, TorvevanProtocolMemory.MemoriTarget.ON_CHIP_FLASH_1, enc);
            for (int i = 0; i < sliceCount; i++)
            {
                if (mainPage.protocolStack.PresentDriverMode == TorvevanProtocol.DriverMode.LibUSB)
                {
                    int actualWritten;
                    mainPage.protocolStack.targetEndpointWriter.Write(content, 4096 * i, 4096, 5000, out actualWritten);
                    if (actualWritten != 4096)
                        throw new Exception("StreamWrite: Byte count failed.");
                }
                else
                {
                    mainPage.protocolStack.targetPort.Write(content, 4096 * i, 4096);
                }
                UInt32 rtval = await this.WaitForStreamWriteSync();
                // The SYNC echoes base-relative addresses, while the callback reports absolute
                // ones with the base added back.
                if (rtval != ((i + 1) * 4096) + startAddr)
                {
                    System.Windows.MessageBox.Show("SYNC message mismatch: " + string.Format("Exp:{0:X8} Act:{1:X8}", ((i + 1) * 4096) + startAddr, rtval));
                }

                if (onAddressCallback != null)
                    onAddressCallback((uint)((i + 1) * 4096) + startAddr + baseAddr);
            }
            await this.WaitForStreamWriteDone();

            mainPage.pageLog.Write("Stream writer", "On-chip flash write mode exited.", PageLog.LogType.Information);

            mainPage.protocolStack.UnregisterCaller(streamModeCallerID);

            return true;
        }

        /// <summary>
        /// The callback releases the wait handle when a packet lands in the shared buffer. The
        /// reader releases the done handle after parsing it, and the callback waits on the done
        /// handle before copying the next packet.
        /// </summary>
        SemaphoreSlim EnterStreamWriteModeEventWaitHandle;
        SemaphoreSlim EnterStreamWriteModeEventWaitDoneHandle;
        /// <summary>
        /// Shared 4096-byte reply buffer, replaced on each EnterStreamWriteMode; a longer incoming
        /// packet makes CopyTo throw.
        /// </summary>
        volatile byte[] EnterStreamWriteModeCallBackPacket;

        /// <summary>
        /// The first packet after construction finds no done handle and is copied at once. Each
        /// later packet waits up to 20 s for the previous one to be consumed. A fresh done handle
        /// with count 0 is then made for the reader to release.
        /// </summary>
        async void EnterStreamWriteModeCallback(byte[] packet)
        {
            if (EnterStreamWriteModeEventWaitDoneHandle != null)
                if (await EnterStreamWriteModeEventWaitDoneHandle.WaitAsync(20000) == false)
                {
                    throw new Exception("Wait for EnterStreamWriteMode timeout");
                }
            packet.CopyTo(EnterStreamWriteModeCallBackPacket, 0);
            EnterStreamWriteModeEventWaitDoneHandle = new SemaphoreSlim(0, 1);
            EnterStreamWriteModeEventWaitHandle.Release();
        }

        /// <summary>
        /// The callback is registered and the wait handle created before the request goes out, so a
        /// reply that comes back at once still has a handler and a semaphore to release. The caller
        /// ID it returns is unregistered by the writer after the session's final DONE.
        /// </summary>
        public async Task<int> EnterStreamWriteMode(int startAddr,int stopAddr,int sync, TorvevanProtocolMemory.MemoriTarget target,EncryptType enc)
        {
            TorvevanProtocol.CallerDescriptor.Callback_t callback = new TorvevanProtocol.CallerDescriptor.Callback_t(EnterStreamWriteModeCallback);
            EnterStreamWriteModeCallBackPacket = new byte[4096];
            int callerID = protocolStack.RegisterCaller(callback, "StreamWrite Mode caller");
            EnterStreamWriteModeEventWaitHandle = new SemaphoreSlim(0, 1);
            await protocolStack.WriteRequestMessage((uint)callerID, TorvevanProtocol.Request.WRITE_FLASH_RANGE,
                (uint)startAddr, (uint)stopAddr, (uint)sync, (uint)target,(uint)enc);

            // Timeouts and unexpected replies are reported through the protocol stack's Throw
            // methods.
            if (await EnterStreamWriteModeEventWaitHandle.WaitAsync(20000) == false)
                protocolStack.ThrowReplyTimeout("EnterStreamWriteMode");

            UInt32 header = TorvevanProtocol.GetPacketHeader(EnterStreamWriteModeCallBackPacket);
            if (TorvevanProtocol.IsRequestReplyType(header, TorvevanProtocol.RequestReply.DONE) == false)
                protocolStack.ThrowUnexpectedReply("EnterStreamWriteMode", EnterStreamWriteModeCallBackPacket);
            // Hands the buffer back so the callback may copy the first SYNC.
            EnterStreamWriteModeEventWaitDoneHandle.Release();
            return callerID;
        }

        public async Task<UInt32> WaitForStreamWriteSync()
        {
            // Raises the stack's WaitingForReplySemaphore to a count of 1 when it is at 0, before
            // each wait.
            if (protocolStack.WaitingForReplySemaphore.CurrentCount == 0)
                protocolStack.WaitingForReplySemaphore.Release();

            if (await EnterStreamWriteModeEventWaitHandle.WaitAsync(20000) == false)
                protocolStack.ThrowReplyTimeout("WaitForStreamWriteSync");

            UInt32 header = TorvevanProtocol.GetPacketHeader(EnterStreamWriteModeCallBackPacket);
            if (TorvevanProtocol.IsRequestReplyType(header, TorvevanProtocol.RequestReply.SYNC) == false)
                protocolStack.ThrowUnexpectedReply("WaitForStreamWriteSync", EnterStreamWriteModeCallBackPacket);
            // The 32-bit value at byte offset 9 of the SYNC packet is the address the device
            // reports having reached.
            UInt32 rtval = TorvevanProtocol.ReadUInt32FromByteArray(EnterStreamWriteModeCallBackPacket, 9);
            EnterStreamWriteModeEventWaitDoneHandle.Release();
            return rtval;
        }

        public async Task<bool> WaitForStreamWriteDone()
        {
            if (await EnterStreamWriteModeEventWaitHandle.WaitAsync(20000) == false)
                protocolStack.ThrowReplyTimeout("WaitForStreamWriteDone");

            UInt32 header = TorvevanProtocol.GetPacketHeader(EnterStreamWriteModeCallBackPacket);
            if (TorvevanProtocol.IsRequestReplyType(header, TorvevanProtocol.RequestReply.DONE) == false)
                protocolStack.ThrowUnexpectedReply("WaitForStreamWriteDone", EnterStreamWriteModeCallBackPacket);
            EnterStreamWriteModeEventWaitDoneHandle.Release();
            return true;
        }

        /// <summary>
        /// Uses the same session steps as WriteSPI_Flash but with 4096-byte sectors: sectors 3..4
        /// open 0x3000..0x5000 and the first SYNC expects 0x4000. No address callback is made.
        /// </summary>
        public async Task<bool> WriteSPI_Flash_SectorWise(int startSector, int endSector, byte[] content, EncryptType enc)
        {
            int streamModeCallerID = await this.EnterStreamWriteMode(startSector * 4096, (endSector + 1) * 4096, 4096, TorvevanProtocolMemory.MemoriTarget.SPI_FLASH_1,enc);
            mainPage.pageLog.Write("Stream writer", "SPI flash write mode entered.", PageLog.LogType.Information);

            int writeLength = content.Length;
            for (int i = 0; i < (writeLength / 4096); i++)
            {
                if (mainPage.protocolStack.PresentDriverMode == TorvevanProtocol.DriverMode.LibUSB)
                {
                    int actualWritten;
                    mainPage.protocolStack.targetEndpointWriter.Write(content, 4096 * i, 4096, 5000, out actualWritten);
                    if (actualWritten != 4096)
                        throw new Exception("StreamWrite: Byte count failed.");
                }
                else
                {
                    mainPage.protocolStack.targetPort.Write(content, 4096 * i, 4096);
                }
                UInt32 rtval = await this.WaitForStreamWriteSync();
                if (rtval != ((i + 1) + startSector) * 4096)
                {
                    System.Windows.MessageBox.Show("SYNC message mismatch: " + string.Format("Exp:{0:X8} Act:{1:X8}", ((i + 1 + startSector) * 4096), rtval));
                }
            }
            await this.WaitForStreamWriteDone();
            mainPage.pageLog.Write("Stream writer", "SPI flash write mode exited.", PageLog.LogType.Information);

            mainPage.protocolStack.UnregisterCaller(streamModeCallerID);

            return true;
        }
    }
}
