/*
 * Runs each TorvevanLib job against the simulated meter, and each test opens a fresh PtyPair. The
 * meter answers on the pair's device side and the protocol talks on the other side. Packets
 * gathers the packets that callbacks deliver, and its Next waits for the next one, or for the next
 * one that matches a predicate. The helpers read the reply type from a packet's header and the
 * text from its payload. Most tests check the returned values; a few time a request or send bad
 * input and then check that the link still works.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DeviceSim;
using TorvevanLib;
using Xunit;
using static TorvevanLib.TorvevanProtocol;
using static TorvevanLib.TorvevanProtocolFastCharge;
using static TorvevanLib.TorvevanProtocolLoadCon;

// One test at a time, so that the library's 200 ms reset window and the simulated meter's replies hold on a loaded machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvevan.Tests
{
    /// <summary>Each job of TorvevanLib against the simulated meter, over its own pty pair.</summary>
    public class LibraryTests
    {
        private static RequestReply ReplyType(byte[] packet) => GetPacketRequestReplyType(GetPacketHeader(packet));

        /// <summary>
        /// Decodes the packet as UTF-8 from byte 9, taking the packet's length field less 4 bytes.
        /// </summary>
        private static string Text(byte[] packet) => Encoding.UTF8.GetString(packet, 9, (int)GetPacketLength(packet) - 4);

        [Fact]
        public async Task PingAndResetAreAnswered()
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            Assert.True(await protocol.Ping());
            Assert.True(await protocol.Reset());
            Assert.True(await protocol.ResetAttempt());
            // A reset answered in time leaves no lock held, so the next request goes out at once.
            var watch = Stopwatch.StartNew();
            Assert.True(await protocol.Ping());
            Assert.True(watch.ElapsedMilliseconds < 2000);
        }

        [Fact]
        public async Task RequestAfterAnUnansweredResetGoesOutAtOnce()
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            // The meter is silent while it restarts, then answers again.
            pair.Meter.Dispose();
            Assert.False(await protocol.Reset());
            using var meter = new SimulatedMeter(pair.Device);
            var watch = Stopwatch.StartNew();
            Assert.True(await protocol.Ping());
            Assert.True(watch.ElapsedMilliseconds < 2000);
        }

        [Fact]
        public async Task FrameWithABadChecksumIsSkipped()
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            using (var device = new FileStream(pair.Device, FileMode.Open, FileAccess.Write))
            {
                // A hand-made frame is written straight to the device side, ahead of any reply.
                // Ping must still succeed afterward, and Read_Error must count exactly the one
                // frame that was dropped.
                device.Write(new byte[] { 0xA5, 4, 0, 0, 0, 3, 0, 0, 0x80, 0, 0x5A });
            }
            Assert.True(await protocol.Ping());
            Assert.Equal(1, protocol.Read_Error);
        }

        [Fact]
        public async Task PacketsAreDeliveredAfterACallbackThrows()
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            // A caller whose callback throws is registered, and a PING is sent on its caller ID;
            // the Ping that follows succeeds only if the receive loop survived the exception.
            await protocol.WriteRequestMessage((uint)protocol.RegisterCaller(packet => throw new InvalidOperationException(), "throwing"), Request.PING);
            Assert.True(await protocol.Ping());
        }

        [Fact]
        public async Task RequestsFailPromptlyOnceThePortIsClosed()
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            // The port is closed under the protocol; the 100 ms delay lets the receive loop notice
            // before any request is made.
            protocol.targetPort.Close();
            await Task.Delay(100);
            // The first request needs the receive loop to let go of the port, the second the first's failed write.
            for (int n = 0; n < 2; n++)
            {
                var ping = protocol.Ping();
                // WhenAny against a 2 s delay asserts that the ping finished first, and only then
                // checks that it failed.
                Assert.Same(ping, await Task.WhenAny(ping, Task.Delay(2000)));
                await Assert.ThrowsAnyAsync<Exception>(() => ping);
            }
        }

        [Fact]
        public async Task BootloaderSwitchAndMpErrorAreAccepted()
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            Assert.True(await protocol.EnterBootloader());
            // The MODE register reads 1 while in the bootloader and 0 after leaving it.
            Assert.Equal(1u, await protocol.ReadU32Register(Reg.MODE));
            Assert.True(await protocol.ExitBootloader());
            Assert.Equal(0u, await protocol.ReadU32Register(Reg.MODE));
            Assert.True(await protocol.MP_Pop_Error("CC1 open"));
        }

        [Fact]
        public async Task RegistersAreReadAndWritten()
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            Assert.Equal(0xA5000000u, await protocol.ReadU32Register(Reg.MODEL));
            var serial = await protocol.ReadRegister(Reg.SERIAL_NO);
            // Each serial register word is printed as 8 uppercase hex digits and the words are
            // joined, which must give the meter's SerialNo.
            Assert.Equal(pair.Meter.SerialNo, string.Concat(serial.Select(w => w.ToString("X8"))));
            Assert.Equal(new[] { 3.3f }, await protocol.ReadFloatRegister(Reg.VDD));
            // WriteRegister returns 0 here; the clock read back may have moved up to 2 s past the
            // value written.
            Assert.Equal(0u, await protocol.WriteRegister(Reg.RTC_UTC_UNIX, new uint[] { 1700000000 }));
            Assert.InRange(await protocol.ReadU32Register(Reg.RTC_UTC_UNIX), 1700000000u, 1700000002u);
        }

        [Fact]
        public async Task RefusedRequestsThrowOrReturnFalse()
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            var error = await Assert.ThrowsAsync<Exception>(() => protocol.ReadRegister((Reg)0x7F));
            // The thrown exception carries the reply packet in Data["Reply"], and its type is
            // INVALID_ARGUMENT.
            Assert.Equal(RequestReply.INVALID_ARGUMENT, ReplyType((byte[])error.Data["Reply"]));
            await Assert.ThrowsAsync<Exception>(() => protocol.WriteRegister((Reg)0x7F, new uint[] { 1 }));
            // The record timer returns false for a request it refuses, instead of throwing.
            Assert.False(await TorvevanProtocolRecordTimer.RecordTimerCommand(protocol, Request.GET_REQUEST_VERSION));
            await Assert.ThrowsAsync<Exception>(() => new TorvevanProtocolLua(protocol).Execute_Lua_Programme(new string('x', 70000)));
            // After the refusals above, a ping still gets through.
            Assert.True(await protocol.Ping());
        }

        [Fact]
        public async Task RequestResponseModeReceivesRepliesAndStreams()
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            protocol.ReceiverMode = DataReceiver_Mode.RequestResponse;
            Assert.Equal(0xA5000000u, await protocol.ReadU32Register(Reg.MODEL));
            // The screenshot's packets follow a request that releases no reply wait.
            Assert.Equal(pair.Meter.ScreenImage(), await new TorvevanProtocolScreenshot(protocol).Screenshot_Take(160, 128, 0.5));
        }

        [Theory]
        [InlineData(10001u)]
        [InlineData(11000u)]
        public async Task MeterDataStreamIsParsed(uint protocolVersion)
        {
            using var pair = new PtyPair();
            var protocol = pair.Open();
            // The register takes the version ORed with 0xA5000000; setting TargetProtocolVersion
            // as well makes Parse follow that version.
            await protocol.WriteRegister(Reg.PROTOCOL_VERSION, new[] { 0xA5000000 | protocolVersion });
            protocol.TargetProtocolVersion = protocolVersion;
            var meterData = new TorvevanProtocolMeterData(protocol);
            var reports = new Packets();
            // The false flag makes this a new setup that registers reports.Add; the true flag
            // below edits the setup and keeps that caller.
            await meterData.MeterDataReport_Setup(10, reports.Add, false);
            var first = meterData.Parse(await reports.Next());
            Assert.Equal(4.975f, first.Voltage, 3);
            Assert.Equal(0.25f, first.Current, 3);
            // Power must equal voltage times current to 3 decimal places.
            Assert.Equal(first.Voltage * first.Current, first.Power, 3);
            Assert.Equal((2.7f, 2.0f), (first.VoltageDP, first.VoltageDM));
            // Editing keeps the caller and sets a 100 ms period, which the report times show.
            await meterData.MeterDataReport_Setup(100, reports.Add, true);
            // Clearing drops reports still queued from the 10 ms period, so the two times below
            // both come from the new period.
            reports.Clear();
            var time = meterData.Parse(await reports.Next()).PacketTime;
            // The old 10 ms period gives a tenth of the new spacing, so the lower bound rules it
            // out; the upper bound leaves room for slow delivery.
            Assert.InRange(meterData.Parse(await reports.Next()).PacketTime - time, 90000ul, 1000000ul);
        }

        [Fact]
        public async Task LuaRunsWithConsoleInputAndTerminate()
        {
            using var pair = new PtyPair();
            var lua = new TorvevanProtocolLua(pair.Open());
            var console = new Packets();
            await lua.LuaPutCharHandler_Setup(console.Add);
            // 601 UTF-8 bytes in 600 characters go as chunks of 256, 256 and 89.
            await lua.Execute_Lua_Programme(new string('-', 590) + "print('é')");
            Assert.Equal("Lua: running 601 bytes\r\n", Text(await console.Next()));
            // Bytes sent to the running programme come back through the console handler unchanged.
            await lua.Lua_MOSI(Encoding.UTF8.GetBytes("hello"));
            Assert.Equal("hello", Text(await console.Next()));
            await lua.LuaTerminateCommand();
            Assert.Equal("Lua: terminated\r\n", Text(await console.Next()));
        }

        [Fact]
        public async Task VbusRippleAndItsFrequencyAreRead()
        {
            using var pair = new PtyPair();
            var ripple = new TorvevanProtocolVBUSRipple(pair.Open());
            var bytes = await ripple.ReadVBUSRippleResult(3000, 1200000);
            // 3000 samples at two bytes each give 6000 bytes.
            Assert.Equal(6000, bytes.Length);
            var samples = Enumerable.Range(0, 3000).Select(n => (int)BitConverter.ToUInt16(bytes, 2 * n)).ToArray();
            // 24 samples a period; 500-sample frames are no multiple of it, so frame order shows.
            int period = (int)(1200000 / await ripple.ReadVBUSRippleFreq());
            Assert.Equal(24, period);
            // Every sample must lie within ±1 of the sample one period later; a frame delivered
            // out of order breaks this at the frame boundary.
            Assert.All(Enumerable.Range(0, 3000 - period), n => Assert.InRange(samples[n + period] - samples[n], -1, 1));
            Assert.InRange(samples.Max() - samples.Min(), 30, 41);
        }

        [Fact]
        public async Task ScreenshotArrivesWhole()
        {
            using var pair = new PtyPair();
            var shot = await new TorvevanProtocolScreenshot(pair.Open()).Screenshot_Take(160, 128, 0.5);
            Assert.Equal(pair.Meter.ScreenImage(), shot);
        }

        [Fact]
        public async Task PdListenerReportsEventsUntilStopped()
        {
            using var pair = new PtyPair();
            var listener = new TorvevanProtocolPDListener(pair.Open());
            var events = new Packets();
            await listener.PDListenerHandler_Setup(events.Add);
            var reports = new byte[5][];
            for (int n = 0; n < reports.Length; n++)
            {
                // Each event keeps the 64 bytes after offset 9.
                reports[n] = (await events.Next()).Skip(9).Take(64).ToArray();
            }
            Assert.Equal(1u, BitConverter.ToUInt32(reports[0], 0));
            // Source_Capabilities, Request, Accept, PS_RDY; VBUS is 9 V after PS_RDY.
            Assert.Equal(new[] { 1, 2, 3, 6 }, reports.Skip(1).Select(r => r[4] & 0x1F));
            // The float at byte 44 of the fifth report must read 9, to 0 decimal places.
            Assert.Equal(9f, BitConverter.ToSingle(reports[4], 44), 0);
            // A null handler stops the listener.
            await listener.PDListenerHandler_Setup(null);
        }

        [Fact]
        public async Task LoadControllerFollowsCommands()
        {
            using var pair = new PtyPair();
            var load = new TorvevanProtocolLoadCon(pair.Open());
            var info = await load.GetLoadConInfo();
            Assert.Equal((uint)LoadConStatus.Ready, info.LoadConStatus);
            Assert.Equal((5f, 60f), (info.CurrentMax, info.WattageMax));
            var reports = new Packets();
            await load.LoadConReporter_Setup(reports.Add, true);
            // Each command must get a DONE reply.
            async Task Command(LoadConCommandType type, params uint[] args) =>
                Assert.Equal(RequestReply.DONE, ReplyType(await load.LoadConCommand(type, args)));
            await Command(LoadConCommandType.LOADCON_CMD_OPEN);
            // ForceFloatAsUInt32 passes 2 and 4 as the bit patterns of those floats, as the uint
            // arguments the command takes.
            await Command(LoadConCommandType.LOADCON_CMD_SETUP, 0, ForceFloatAsUInt32(2), ForceFloatAsUInt32(4));
            await Command(LoadConCommandType.LOADCON_CMD_TURNON);
            // Next waits for the first report whose byte 9 shows the Running status.
            var running = await reports.Next(r => r[9] == (int)LoadConPrimeStatus.Running);
            Assert.True(ReadFloatFromByteArray(running, 13) > 300, "the load heats up");
            await Command(LoadConCommandType.LOADCON_CMD_TURNOFF);
            await reports.Next(r => r[9] == (int)LoadConPrimeStatus.Idle);
            // The sub-command alone, as MainPage's stop sends it.
            Assert.Equal(RequestReply.DONE, ReplyType(await load.LoadConCommand(LoadConCommandType.LOADCON_CMD_CLOSE)));
        }

        [Fact]
        public async Task FastChargeCommandsAreDone()
        {
            using var pair = new PtyPair();
            var charge = new TorvevanProtocolFastCharge(pair.Open());
            // As MinoNia does on connect: the daemon first, then every command on its caller ID.
            await charge.FastChargeCommand(new[] { (uint)FastChargeCommandType.CREATE_INTERFACE }, true);
            await charge.FastChargeCommand(new[] { (uint)FastChargeCommandType.ENTER_MODE, (uint)FastChargeMode.PD_Fixed }, false);
            await charge.FastChargeCommand(new uint[] { (uint)FastChargeCommandType.CHANGE_VALUE, 9000, 2000 }, false);
            // A value of 30000 is refused; the exception carries a reply of type INVALID_ARGUMENT.
            var error = await Assert.ThrowsAsync<Exception>(() => charge.FastChargeCommand(new uint[] { (uint)FastChargeCommandType.CHANGE_VALUE, 30000, 2000 }, false));
            Assert.Equal(RequestReply.INVALID_ARGUMENT, ReplyType((byte[])error.Data["Reply"]));
            await charge.FastChargeCommand(new[] { (uint)FastChargeCommandType.GO_IDLE }, false);
        }

        [Fact]
        public async Task RecordTimerCommandsAreDone()
        {
            using var pair = new PtyPair();
            var timer = new TorvevanProtocolRecordTimer(pair.Open());
            foreach (var request in new[] { Request.RESET_AND_HOLD_RECORD_TIMER, Request.RESUME_RECORD_TIMER, Request.PAUSE_RECORD_TIMER, Request.RESET_RECORD_TIMER })
            {
                Assert.True(await timer.RecordTimerCommand(request));
            }
        }

        [Fact]
        public async Task LibusbTransportFindsTheMeterBySerialNo()
        {
            using var pair = new PtyPair();
            // The list puts an entry with a nonexistent path ahead of the meter's, so the meter
            // can only be reached through its own serial.
            Environment.SetEnvironmentVariable("TORVEVAN_USB_DEVICES", "0123=/nonexistent;" + pair.Meter.SerialNo + "=" + pair.Host);
            // A serial number that is not in the list gives null.
            Assert.Null(GetDeviceBySerialNo("4567"));
            var protocol = new TorvevanProtocol(GetDeviceBySerialNo(pair.Meter.SerialNo));
            Assert.True(await protocol.Ping());
            Assert.Equal(0xA5000000u, await protocol.ReadU32Register(Reg.MODEL));
            // The first protocol still holds the interface, so the stub's shared claim set refuses
            // a second claim on the same path and the library throws this message.
            Assert.Equal("Target device is claimed.", Assert.Throws<Exception>(() => new TorvevanProtocol(GetDeviceBySerialNo(pair.Meter.SerialNo))).Message);
        }
    }
}
