// Device stand-in: a simulated USB power meter, since no meter exists on these machines. It opens
// one end of a pty pair (socat) with SerialPort and speaks the device protocol that TorvevanLib
// defines: frame 0xA5, payload length (LE), payload, XOR of the payload, 0x5A; replies set bit 31,
// echo the caller ID and carry the request code in bits 8-15. It answers what TorvevanLib and
// UserTCPUtils send from its own state: a register table, a load model behind the meter readings, a
// Lua console, ripple, screen and PD event generators, the load controller and the record timer.
// MinoNia's flash erase/write/verify and MP requests are not simulated.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorvevanLib;
using static TorvevanLib.TorvevanProtocol;
using static TorvevanLib.TorvevanProtocolLoadCon;

namespace DeviceSim
{
    public class SimulatedMeter : IDisposable
    {
        private const uint Marker = 0xA5000000;
        private const double SourceOhms = 0.1, DeviceAmps = 0.25, RippleHz = 50000, RippleMilliVolts = 20;
        private const float VoltageMin = 1, VoltageMax = 30, CurrentMax = 5, PowerMax = 60, DPlus = 2.7f, DMinus = 2.0f;
        private const int Chunk = 1000;

        private readonly SerialPort port;
        private readonly TextWriter log;
        private readonly object gate = new object();
        private readonly CancellationTokenSource life = new CancellationTokenSource();
        private readonly Dictionary<Reg, uint[]> regs = new Dictionary<Reg, uint[]>();
        private readonly Dictionary<uint, CancellationTokenSource> meterReports = new Dictionary<uint, CancellationTokenSource>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private CancellationTokenSource pdListener, loadReports;
        private uint? consoleCaller;
        private byte[] lua = new byte[0];
        private int luaLength;
        private double sourceVolts = 5, rtcOffset, timerHeldUs, timerStartUs;
        private bool timerRunning = true, loadOpen, loadOn;
        private uint loadMode, chargeMode;
        private float loadValue, protectVolts;

        /// <summary>Opens portName (one end of the pty pair) and answers requests until disposed.</summary>
        public SimulatedMeter(string portName, TextWriter log = null)
        {
            this.log = log;
            // Registers MODEL..MIN_ACCESSOR_PROTOCOL_VERSION; versions are 0xA5000000 | release.
            // PROTOCOL_VERSION 10001 is below 11000, the 32-byte meter layout that TorvevanLib
            // parses while its TargetProtocolVersion is unset.
            uint[] init = { Marker, 0, Marker | 10105, Marker | 10001, 1, Marker | 10000, 0, 0, 0, 0x00EF4016, 0, 0,
                F(3.0), F(3.3), 0, 0, 0, 0, Marker | 10001, Marker | 10000 };
            for (int r = 0; r < init.Length; r++)
            {
                regs[(Reg)(r + 1)] = new[] { init[r] };
            }
            regs[Reg.SERIAL_NO] = new uint[] { 0x0A5E0001, 0x53494D00, 0x00000001 };
            rtcOffset = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            port = new SerialPort(portName);
            port.Open();
            Finished = Task.Factory.StartNew(ReadLoop, TaskCreationOptions.LongRunning);
        }

        /// <summary>Completes when the port closes.</summary>
        public Task Finished { get; }

        /// <summary>The serial number as hosts show it: the three SERIAL_NO words in hex.</summary>
        public string SerialNo => string.Concat(regs[Reg.SERIAL_NO].Select(w => w.ToString("X8")));

        private double Seconds => clock.Elapsed.TotalSeconds;

        public void Dispose()
        {
            life.Cancel();
            port.Dispose();
        }

        private static uint F(double value) => BitConverter.SingleToUInt32Bits((float)value);

        private void ReadLoop()
        {
            var buffer = new List<byte>();
            var chunk = new byte[4096];
            try
            {
                int n;
                while ((n = port.BaseStream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.AddRange(chunk.Take(n));
                    while (buffer.Count >= 5)
                    {
                        int length = BitConverter.ToInt32(buffer.GetRange(1, 4).ToArray(), 0);
                        if (buffer[0] == 0xA5 && length >= 4 && length <= 4096)
                        {
                            if (buffer.Count < length + 7)
                            {
                                break;
                            }
                            var payload = buffer.GetRange(5, length).ToArray();
                            if (buffer[length + 6] == 0x5A && payload.Aggregate(0, (x, b) => x ^ b) == buffer[length + 5])
                            {
                                buffer.RemoveRange(0, length + 7);
                                Handle(payload);
                                continue;
                            }
                        }
                        // Not a frame start: skip a byte to find the next one.
                        log?.WriteLine("Dropped a byte outside any frame");
                        buffer.RemoveAt(0);
                    }
                }
            }
            catch (Exception e)
            {
                log?.WriteLine("Stopped reading: " + e.Message);
            }
        }

        private void Handle(byte[] payload)
        {
            uint header = BitConverter.ToUInt32(payload, 0);
            uint caller = (header >> 16) & 0x7FFF, code = (header >> 8) & 0xFF;
            var args = new uint[(payload.Length - 4) / 4];
            Buffer.BlockCopy(payload, 4, args, 0, args.Length * 4);
            lock (gate)
            {
                if ((header & 0x800000FF) != 1)
                {
                    Reply(caller, code, RequestReply.INVALID_TYPE);
                    return;
                }
                try
                {
                    Dispatch(caller, code, args, payload);
                }
                catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Reply(caller, code, RequestReply.INVALID_ARGUMENT);
                }
            }
        }

        private void Dispatch(uint caller, uint code, uint[] a, byte[] payload)
        {
            switch ((Request)code)
            {
                case Request.PING:
                    Reply(caller, code, RequestReply.PING);
                    break;
                case Request.RESET:
                    Reply(caller, code, RequestReply.DONE);
                    Restart();
                    break;
                case Request.READ_REG:
                    Reply(caller, code, RequestReply.RTVAL, ReadReg((Reg)a[0]));
                    break;
                case Request.WRITE_REG:
                    WriteReg((Reg)a[0], a.Skip(1).ToArray());
                    Reply(caller, code, RequestReply.DONE, 0);
                    break;
                case Request.REPORT_METER_DATA_PERIOD:
                    if (a[0] > 60000)
                    {
                        throw new ArgumentException("period");
                    }
                    Reply(caller, code, RequestReply.ACCEPT);
                    // A second request from the same caller replaces its period; 0 stops it.
                    if (meterReports.Remove(caller, out var old))
                    {
                        old.Cancel();
                    }
                    if (a[0] > 0)
                    {
                        meterReports[caller] = Every((int)a[0], () => Send(caller, code, RequestReply.EVENT, MeterReport()));
                    }
                    break;
                case Request.READ_VBUS_RIPPLE:
                    Stream(caller, code, Ripple(a[0], a[1]));
                    break;
                case Request.READ_VBUS_RIPPLE_FREQ:
                    Reply(caller, code, RequestReply.RTVAL, (uint)RippleHz);
                    break;
                case Request.RESET_RECORD_TIMER:
                case Request.PAUSE_RECORD_TIMER:
                case Request.RESUME_RECORD_TIMER:
                case Request.RESET_AND_HOLD_RECORD_TIMER:
                    RecordTimer((Request)code);
                    Reply(caller, code, RequestReply.DONE);
                    break;
                case Request.REGISTER_LUA_FPUTC:
                    Reply(caller, code, RequestReply.DONE);
                    consoleCaller = caller;
                    break;
                case Request.CREATE_LUA_BUFFER:
                    if (a[0] > 65536)
                    {
                        throw new ArgumentException("Lua buffer size");
                    }
                    lua = new byte[a[0]];
                    luaLength = 0;
                    Reply(caller, code, RequestReply.DONE);
                    break;
                case Request.WRITE_LUA_BUFFER:
                    if (a[0] > 256 || luaLength + a[0] > lua.Length || 8 + a[0] > payload.Length)
                    {
                        throw new ArgumentException("Lua chunk");
                    }
                    Array.Copy(payload, 8, lua, luaLength, a[0]);
                    luaLength += (int)a[0];
                    Reply(caller, code, RequestReply.DONE);
                    break;
                case Request.EXECUTE_LUA_BUFFER:
                    if (luaLength != lua.Length)
                    {
                        throw new ArgumentException("Lua buffer not filled");
                    }
                    Reply(caller, code, RequestReply.DONE);
                    Console("Lua: running " + lua.Length + " bytes\r\n");
                    break;
                case Request.TERMINATE_LUA_PROGRAMME:
                    Reply(caller, code, RequestReply.ACCEPT);
                    Console("Lua: terminated\r\n");
                    break;
                case Request.LUA_MOSI:
                    // Word 0 holds the byte count in its upper half; the bytes follow it.
                    uint count = a[0] >> 16;
                    if (8 + count > payload.Length)
                    {
                        throw new ArgumentException("MOSI length");
                    }
                    Reply(caller, code, RequestReply.ACCEPT);
                    Console(payload.Skip(8).Take((int)count).ToArray());
                    break;
                case Request.ENTER_BOOTLOADER:
                case Request.EXIT_BOOTLOADER:
                    Reply(caller, code, RequestReply.ACCEPT);
                    regs[Reg.MODE] = new[] { code == (uint)Request.ENTER_BOOTLOADER ? 1u : 0u };
                    break;
                case Request.FASTCHARGE_SERVICE_COMMAND:
                    FastCharge(a);
                    Reply(caller, code, RequestReply.DONE);
                    break;
                case Request.START_PD_LISTENER:
                    Reply(caller, code, RequestReply.DONE);
                    pdListener?.Cancel();
                    int step = 0;
                    pdListener = Every(20, () => Send(caller, code, RequestReply.EVENT, PdEvent(step)) && ++step < 5);
                    break;
                case Request.END_PD_LISTENER:
                    Reply(caller, code, RequestReply.DONE);
                    pdListener?.Cancel();
                    break;
                case Request.SCREENSHOT:
                    Stream(caller, code, ScreenImage());
                    break;
                case Request.LOADCON_COMMAND:
                    LoadCon(caller, code, a);
                    break;
                case Request.POP_MP_ERROR:
                    Reply(caller, code, RequestReply.DONE);
                    log?.WriteLine("MP error shown: " + Encoding.UTF8.GetString(payload, 4, payload.Length - 4).TrimEnd('\0'));
                    break;
                default:
                    Reply(caller, code, RequestReply.INVALID_SUBTYPE);
                    break;
            }
        }

        /// <summary>A reset reboots the meter: subscriptions, Lua state and outputs start afresh.</summary>
        private void Restart()
        {
            foreach (var cts in meterReports.Values.Append(pdListener).Append(loadReports))
            {
                cts?.Cancel();
            }
            meterReports.Clear();
            consoleCaller = null;
            lua = new byte[0];
            luaLength = 0;
            loadOpen = loadOn = false;
            chargeMode = 0;
            sourceVolts = 5;
            regs[Reg.MODE] = new[] { 0u };
        }

        private uint[] ReadReg(Reg reg)
        {
            var (volts, amps) = Reading();
            switch (reg)
            {
                case Reg.RTC_UTC_UNIX:
                    return new[] { (uint)(rtcOffset + Seconds) };
                case Reg.TCORE:
                    return new[] { F(298.15 + 0.5 * volts * amps) };
                case Reg.TRES:
                    return new[] { F(298.15 + 2 * amps * amps) };
                case Reg.VRIPPLE:
                    return new[] { F(2 * RippleMilliVolts / 1000) };
                default:
                    return regs.TryGetValue(reg, out var words) ? words : throw new ArgumentException("register");
            }
        }

        private void WriteReg(Reg reg, uint[] words)
        {
            if (!regs.ContainsKey(reg) || words.Length == 0)
            {
                throw new ArgumentException("register");
            }
            if (reg == Reg.RTC_UTC_UNIX)
            {
                rtcOffset = words[0] - Seconds;
            }
            else
            {
                regs[reg] = words;
            }
        }

        private void RecordTimer(Request request)
        {
            double nowUs = clock.Elapsed.TotalMilliseconds * 1000;
            timerHeldUs = request == Request.PAUSE_RECORD_TIMER ? RecordUs() : request == Request.RESUME_RECORD_TIMER ? timerHeldUs : 0;
            if (request != Request.RESUME_RECORD_TIMER || !timerRunning)
            {
                timerStartUs = nowUs;
            }
            timerRunning = request == Request.RESET_RECORD_TIMER || request == Request.RESUME_RECORD_TIMER;
        }

        private ulong RecordUs() => (ulong)(timerHeldUs + (timerRunning ? clock.Elapsed.TotalMilliseconds * 1000 - timerStartUs : 0));

        /// <summary>Current drawn by the electronic load, and the load's state.</summary>
        private double LoadAmps(out LoadConPrimeStatus status)
        {
            status = LoadConPrimeStatus.Idle;
            if (!loadOn)
            {
                return 0;
            }
            double amps = loadMode == 0 ? loadValue : loadValue / sourceVolts;
            double volts = sourceVolts - SourceOhms * (DeviceAmps + amps);
            status = volts < protectVolts ? LoadConPrimeStatus.Low_Voltage_Pause
                : volts * amps > PowerMax ? LoadConPrimeStatus.OverPowerProtected : LoadConPrimeStatus.Running;
            return status == LoadConPrimeStatus.Running ? amps : 0;
        }

        /// <summary>VBUS and IBUS: a source behind SourceOhms feeding a device plus the load.</summary>
        private (float Volts, float Amps) Reading()
        {
            double amps = DeviceAmps + LoadAmps(out _);
            return ((float)(sourceVolts - SourceOhms * amps), (float)amps);
        }

        /// <summary>32-byte layout below protocol 11000, else the 24-byte one; time from the record timer.</summary>
        private byte[] MeterReport()
        {
            var (v, i) = Reading();
            var floats = (regs[Reg.PROTOCOL_VERSION][0] & 0x5AFFFFFF) < TorvevanProtocol.ProtocolVersion
                ? new[] { v, Math.Abs(i), v * Math.Abs(i), DPlus, DMinus, i }
                : new[] { v, i, DPlus, DMinus };
            var body = new byte[floats.Length * 4 + 8];
            Buffer.BlockCopy(floats, 0, body, 0, floats.Length * 4);
            BitConverter.TryWriteBytes(body.AsSpan(floats.Length * 4), RecordUs());
            return body;
        }

        /// <summary>length samples of VBUS in mV (uint16) at speed samples/s, with a RippleHz ripple.</summary>
        private byte[] Ripple(uint speed, uint length)
        {
            if (speed == 0 || length == 0 || length > 1 << 20)
            {
                throw new ArgumentException("ripple");
            }
            double milliVolts = Reading().Volts * 1000;
            var samples = Enumerable.Range(0, (int)length)
                .Select(n => (ushort)Math.Round(milliVolts + RippleMilliVolts * Math.Sin(2 * Math.PI * RippleHz * n / speed)));
            return samples.SelectMany(BitConverter.GetBytes).ToArray();
        }

        /// <summary>
        /// Colour bars as the screen sends them: 160x128 at 4 bits (two pixels a byte, low nibble
        /// first) for MODEL 0xA5000000, 240x135 RGB565 for any other model.
        /// </summary>
        public byte[] ScreenImage()
        {
            if (regs[Reg.MODEL][0] == Marker)
            {
                return Enumerable.Range(0, 160 * 128 / 2)
                    .Select(k => (byte)(Bar(2 * k) | Bar(2 * k + 1) << 4)).ToArray();
            }
            return Enumerable.Range(0, 240 * 135)
                .SelectMany(p => BitConverter.GetBytes((ushort)((p % 240 * 31 / 239) << 11 | (p / 240 * 63 / 134) << 5 | (p % 240 + p / 240) & 31)))
                .ToArray();
        }

        private static int Bar(int pixel) => pixel % 160 / 20 + pixel / 160 / 64 * 8;

        private void FastCharge(uint[] a)
        {
            switch ((TorvevanProtocolFastCharge.FastChargeCommandType)a[0])
            {
                case TorvevanProtocolFastCharge.FastChargeCommandType.ENTER_MODE when a[1] <= (uint)TorvevanProtocolFastCharge.FastChargeMode.Mode_Switch:
                    chargeMode = a[1];
                    break;
                case TorvevanProtocolFastCharge.FastChargeCommandType.CHANGE_VALUE when chargeMode != 0 && a[1] >= 3300 && a[1] <= 21000 && a[2] <= 5000:
                    sourceVolts = a[1] / 1000.0;
                    break;
                case TorvevanProtocolFastCharge.FastChargeCommandType.CREATE_INTERFACE:
                    break;
                case TorvevanProtocolFastCharge.FastChargeCommandType.GO_IDLE:
                    chargeMode = 0;
                    sourceVolts = 5;
                    break;
                default:
                    throw new ArgumentException("fast charge command");
            }
        }

        private void LoadCon(uint caller, uint code, uint[] a)
        {
            switch ((LoadConCommandType)a[0])
            {
                case LoadConCommandType.LOADCON_CMD_OPEN:
                    loadOpen = true;
                    break;
                case LoadConCommandType.LOADCON_CMD_SETUP:
                    float value = BitConverter.UInt32BitsToSingle(a[2]), protect = BitConverter.UInt32BitsToSingle(a[3]);
                    if (a[1] > 1 || !(value >= 0 && value <= (a[1] == 0 ? CurrentMax : PowerMax)) || !(protect >= VoltageMin && protect <= VoltageMax))
                    {
                        throw new ArgumentException("load setup");
                    }
                    loadMode = a[1];
                    loadValue = value;
                    protectVolts = protect;
                    break;
                case LoadConCommandType.LOADCON_CMD_TURNON when loadOpen:
                    loadOn = true;
                    break;
                case LoadConCommandType.LOADCON_CMD_TURNON:
                    Reply(caller, code, RequestReply.REJECT);
                    return;
                case LoadConCommandType.LOADCON_CMD_TURNOFF:
                    loadOn = false;
                    break;
                case LoadConCommandType.LOADCON_CMD_CLOSE:
                    loadOpen = loadOn = false;
                    break;
                case LoadConCommandType.LOADCON_CMD_INFO:
                    Reply(caller, code, RequestReply.RTVAL, (uint)LoadConStatus.Ready, F(VoltageMin), F(VoltageMax), F(0), F(CurrentMax), F(0), F(PowerMax));
                    return;
                case LoadConCommandType.LOADCON_CMD_STATUS_REPORT:
                    bool enable = a[1] != 0;
                    Reply(caller, code, RequestReply.DONE);
                    loadReports?.Cancel();
                    loadReports = enable ? Every(100, () => Send(caller, code, RequestReply.EVENT, LoadReport())) : null;
                    return;
                default:
                    throw new ArgumentException("load command");
            }
            Reply(caller, code, RequestReply.DONE);
        }

        /// <summary>PrimeStatus, then core and external temperature (K) that rise with the load's power.</summary>
        private byte[] LoadReport()
        {
            double watts = LoadAmps(out var status) * Reading().Volts;
            var body = new byte[12];
            Buffer.BlockCopy(new[] { (uint)status, F(298.15 + 0.8 * watts), F(298.15 + 0.2 * watts) }, 0, body, 0, 12);
            return body;
        }

        /// <summary>
        /// A 9 V contract as a sniffer sees it: CC1 attach, Source_Capabilities (5 V 3 A, 9 V 2 A),
        /// Request (object 2 at 2 A), Accept, PS_RDY; the source then gives 9 V.
        /// </summary>
        private byte[] PdEvent(int step)
        {
            var report = new byte[64];
            int time = 4;
            if (step == 4)
            {
                sourceVolts = 9;
            }
            if (step == 0)
            {
                report[0] = 1;
            }
            else
            {
                int[] type = { 0, 1, 2, 3, 6 }, id = { 0, 0, 0, 1, 2 };
                uint[] objects = step == 1 ? new uint[] { 100 << 10 | 300, 180 << 10 | 200 } : step == 2 ? new uint[] { 2 << 28 | 200 << 10 | 200 } : new uint[0];
                int fromSource = step == 2 ? 0 : 1;
                BitConverter.TryWriteBytes(report.AsSpan(4), (ushort)(type[step] | fromSource << 5 | 2 << 6 | fromSource << 8 | id[step] << 9 | objects.Length << 12));
                Buffer.BlockCopy(objects, 0, report, 6, objects.Length * 4);
                report[35] = 0xE0;
                time = 36;
            }
            var now = DateTimeOffset.FromUnixTimeMilliseconds((long)((rtcOffset + Seconds) * 1000));
            var (volts, amps) = Reading();
            report[time] = (byte)now.Hour;
            report[time + 1] = (byte)now.Minute;
            report[time + 2] = (byte)now.Second;
            Buffer.BlockCopy(new[] { (uint)now.Millisecond, F(volts), F(amps) }, 0, report, time + 4, 12);
            return report;
        }

        /// <summary>ACCEPT, the data in STREAM frames, then DONE.</summary>
        private void Stream(uint caller, uint code, byte[] data)
        {
            Reply(caller, code, RequestReply.ACCEPT);
            for (int at = 0; at < data.Length; at += Chunk)
            {
                Send(caller, code, RequestReply.STREAM, data.Skip(at).Take(Chunk).ToArray());
            }
            Reply(caller, code, RequestReply.DONE);
        }

        private void Console(string text) => Console(Encoding.UTF8.GetBytes(text));

        /// <summary>Lua console output: to the REGISTER_LUA_FPUTC caller, request code 0x10.</summary>
        private void Console(byte[] data)
        {
            for (int at = 0; consoleCaller.HasValue && at < data.Length; at += Chunk)
            {
                Send(consoleCaller.Value, (uint)Request.REGISTER_LUA_FPUTC, RequestReply.STREAM, data.Skip(at).Take(Chunk).ToArray());
            }
        }

        /// <summary>Runs tick every period ms under the state lock until it returns false or is cancelled.</summary>
        private CancellationTokenSource Every(int period, Func<bool> tick)
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(period, cts.Token);
                        lock (gate)
                        {
                            if (cts.IsCancellationRequested || !tick())
                            {
                                return;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    log?.WriteLine("Report stopped: " + e.Message);
                }
            });
            return cts;
        }

        private void Reply(uint caller, uint code, RequestReply type, params uint[] words)
        {
            var body = new byte[words.Length * 4];
            Buffer.BlockCopy(words, 0, body, 0, body.Length);
            Send(caller, code, type, body);
            log?.WriteLine($"caller {caller}: request 0x{code:X2} -> {type}");
        }

        /// <summary>Writes one frame; the header and body are the payload (at most 1017 bytes).</summary>
        private bool Send(uint caller, uint code, RequestReply type, byte[] body)
        {
            var frame = new byte[body.Length + 11];
            frame[0] = 0xA5;
            BitConverter.TryWriteBytes(frame.AsSpan(1), body.Length + 4);
            BitConverter.TryWriteBytes(frame.AsSpan(5), 0x80000000 | caller << 16 | code << 8 | (uint)type);
            body.CopyTo(frame, 9);
            for (int i = 5; i < frame.Length - 2; i++)
            {
                frame[frame.Length - 2] ^= frame[i];
            }
            frame[frame.Length - 1] = 0x5A;
            port.BaseStream.Write(frame, 0, frame.Length);
            return true;
        }
    }
}
