/*
 * Runs a framed request/reply protocol with a device reached either through a LibUsbDotNet bulk
 * endpoint or through a serial port. Packet_Up builds each outgoing frame: 0xA5, a 32-bit payload
 * length, the payload, the XOR of the payload bytes, then 0x5A. The first payload word of a frame
 * packs a caller ID, a request code and a prime type. A background reader reassembles incoming
 * frames, checks them and posts good ones to PacketQueue, and CallbackDeliverer hands each one to
 * the callback registered under the caller ID in its reply header. GeneralRequest_Base connects
 * the two directions by registering a temporary caller, writing the request, waiting for that
 * caller's callback to deliver the reply, and then removing or keeping the caller.
 * DeviceOperationWaitHandle keeps device reads and writes apart, and CallbackDeliverer holds
 * DeviceChangingHandlerHandle for the whole of each dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Threading;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Timers;
using System.Management;
using System.Runtime.InteropServices;
using LibUsbDotNet.LibUsb;
using System.Threading.Tasks.Dataflow;
using NLog;
using System.Runtime.InteropServices.ComTypes;

namespace TorvevanLib
{
    public class TorvevanProtocol
    {
        /// <summary>
        /// Register numbers, sent as the first argument word of READ_REG and WRITE_REG requests.
        /// </summary>
        public enum Reg
        {
            MODEL = 0x01,
            MODE = 0x02,
            MAIN_APP_VERSION = 0x03,
            BOOTLOADER_VERSION = 0x04,
            OPERATIVE = 0x05,
            HARDWARE_VERSION = 0x06,
            SERIAL_NO = 0x07,
            REMOTE_COPYRIGHT_COMMAND = 0x08,
            PROTECTION_LEVEL = 0x09,
            SPI_FLASH_SERIAL = 0x0A,
            OPERATION_PERMISSION = 0x0B,
            RTC_UTC_UNIX = 0x0C,
            VBAT = 0x0D,
            VDD = 0x0E,
            TCORE = 0x0F,
            TRES = 0x10,
            VRIPPLE = 0x11,
            CALIID = 0x12,
            PROTOCOL_VERSION = 0x13,
            MIN_ACCESSOR_PROTOCOL_VERSION = 0x14,
        }

        /// <summary>
        /// Request codes, placed in bits 8–15 of the outgoing header word by WriteRequestMessage.
        /// </summary>
        public enum Request : int
        {
            /* -------- [CORE] Request commands ------- */
            ERASE_FLASH_BLOCK_RANGE = 0x01,
            WRITE_FLASH_RANGE = 0x02,
            CRCCHK_SPI_FLASH_RANGE = 0x03,
            CHECK_BLANK_SPI_FLASH_RANGE = 0x04,

            READ_REG = 0x05,
            WRITE_REG = 0x06,
            RESET = 0x07,
            PING = 0x08,
            REPORT_METER_DATA_PERIOD = 0x09,
            READ_VBUS_RIPPLE = 0x0A,
            READ_VBUS_RIPPLE_FREQ = 0x0B,

            RESET_RECORD_TIMER = 0x0C,
            PAUSE_RECORD_TIMER = 0x0D,
            RESUME_RECORD_TIMER = 0x0E,
            RESET_AND_HOLD_RECORD_TIMER = 0x0F,

            REGISTER_LUA_FPUTC = 0x10,
            CREATE_LUA_BUFFER = 0x11,
            WRITE_LUA_BUFFER = 0x12,
            EXECUTE_LUA_BUFFER = 0x13,
            TERMINATE_LUA_PROGRAMME = 0x14,

            VERIFY_SECTOR_PARTITION = 0x15,

            ENTER_BOOTLOADER = 0x16,
            EXIT_BOOTLOADER = 0x17,
            FASTCHARGE_SERVICE_COMMAND = 0x18,

            START_PD_LISTENER = 0x19,
            END_PD_LISTENER = 0x1A,
            SCREENSHOT = 0x1B,
            ERASE_SECTOR_RANGE = 0x1C,

            GET_REQUEST_VERSION = 0x1D,
            LOADCON_COMMAND = 0x1E,

            LUA_MOSI = 0x1F,

            /*--------- [MP] Manufacturing commands -------------*/
            WRITE_BACKUP_CALI = 0x81,
            FORMAT_INTERNAL = 0x82,
            TEST_DM_DP = 0x83,
            CURRENT_TO_ZERO = 0x84,
            CURRENT_CALIBRATION = 0x85,
            POP_MP_ERROR = 0x86,
            TEST_DUMMY_LOAD = 0x87,
            TEST_CC_PINS = 0x88,
            TEST_INTERRUPT_PIN = 0x89,
            BUZZER_COMMAND = 0x8A,
            TEST_MODULE_PINS = 0x8B,
            TEST_KEYS = 0x8C,

            CONFIRM_CALIBRATION = 0x8D,
            TEMPERATURE_CALIBRATION = 0x8E

        }

        /// <summary>
        /// Explicit-layout wrapper around one 32-bit value, which ByteStructConverter turns into
        /// bytes for the frame length and the header words.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        [Serializable]
        class U32_t
        {
            [FieldOffset(0)]
            public UInt32 data;
        }

        /// <summary>
        /// Explicit-layout wrapper that ReadFloatFromByteArray passes to ByteStructConverter to
        /// turn four reply bytes into a float.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        [Serializable]
        class float_t
        {
            [FieldOffset(0)]
            public float data;
        }

        /// <summary>
        /// Prime types form the low byte of an outgoing header word; requests built here use only
        /// REQUEST (1).
        /// </summary>
        private enum PrimeType
        {
            REQUEST = 1,
            PING,
            CHECK_BUSY,
            REPORT,
            UNREGISTER_EVENT,
            LISTEN_EVENT,
            GET_PROTOCOL_PRIME_VERSION
        }

        private enum Report
        {
            METERDATA_PERIOD = 0
        }

        public enum OperationPermission
        {
            App = 0,
            MPTool = 1
        }

        /// <summary>
        /// Reply classifiers, read from the low byte of a reply header whose bit 31 is set;
        /// NOT_REPLY is what GetPacketRequestReplyType returns when bit 31 is clear.
        /// </summary>
        public enum RequestReply : int
        {
            /* -------- RE Classifiers ------- */
            ACCEPT = 0,
            REJECT = 1,
            SYNC = 2,
            DONE = 3,
            EVENT = 4,
            ICON_Status = 5,
            INVALID_TYPE = 6,
            INVALID_SUBTYPE = 7,
            INVALID_ARGUMENT = 8,
            PING = 9,
            STREAM = 10,
            RTVAL = 11,
            MEM_FAILURE = 12,
            NULL_POINTER = 13,
            RESOURCE_OCCUPIED = 14,
            WRITE_FAILURE = 15,
            CREATE_FAILURE = 16,
            CLOSE_FAILURE = 17,
            PERMISSION_DENIED = 18,
            HARDWARE_FAIL = 19,
            TIMEOUT = 20,
            NOT_REPLY = 0xFFFF,
        }

        public enum PartitionMokuteki
        {
            PartitionMokudeki_MainApp = 0,
            PartitionMokudeki_Font = 1,
            PartitionMokudeki_StrTab = 2,
            PartitionMokudeki_MainConfig = 3,
            PartitionMokudeki_RecordGroupData = 4,
            PartitionMokudeki_MainCalibration = 5,
            PartitionMokudeki_MainCalibrationBkp = 6,
            PartitionMokudeki_ProductKey = 7,
            PartitionMokudeki_Custom = 8
        };

        public enum ProtectionLevel
        {
            ConfigNotEditable = 0,
            FuutsuuEditable,
            TokubetsuEditable,
            VitalEditable
        };

        public enum GeneralRequestCallbackType
        {
            Destroy,
            Maintain
        }

        /// <summary>
        /// Fixed 28-byte layout: one 32-bit status word at offset 0, followed by six floats at
        /// offsets 4 to 24.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public class LoadConInfoReport
        {
            [FieldOffset(0)]
            public UInt32 LoadConStatus;
            [FieldOffset(4)]
            public float VoltageMin;
            [FieldOffset(8)]
            public float VoltageMax;
            [FieldOffset(12)]
            public float CurrentMin;
            [FieldOffset(16)]
            public float CurrentMax;
            [FieldOffset(20)]
            public float WattageMin;
            [FieldOffset(24)]
            public float WattageMax;
        }

        /// <summary>
        /// Chooses what the background reader waits on between read passes; see ReceiverMode and
        /// DataReceived_Background_Handler.
        /// </summary>
        public enum DataReceiver_Mode
        {
            BulkRead,
            InterruptRead,
            RequestResponse
        }

        /// <summary>
        /// Serial port in use when PresentDriverMode is SerialPort; the LibUSB path leaves it
        /// unset.
        /// </summary>
        public SerialPort targetPort;

        public enum DriverMode
        {
            SerialPort, LibUSB
        }
        /// <summary>
        /// Set once by whichever private initialiser runs, and checked on every read, write and
        /// close to pick the transport.
        /// </summary>
        private DriverMode _driverMode;
        public DriverMode PresentDriverMode
        {
            get
            {
                return _driverMode;
            }
        }
        private LibUsbDevice targetDevice;
        /// <summary>
        /// Bulk OUT endpoint 1, used by WriteControlMessageWithArguments in LibUSB mode.
        /// </summary>
        public UsbEndpointWriter targetEndpointWriter;
        private UsbEndpointReader targetEndpointReader;


        /// <summary>
        /// Scans every LibUSB device and returns the first one whose serial string equals the given
        /// serial, or null if none matches.
        /// </summary>
        public static LibUsbDevice GetDeviceBySerialNo(string serial)
        {
            while (true)
            {
                try
                {
                    // If enumeration or reading a device's info throws, the whole scan starts
                    // again, so this call does not return until one pass gets through.
                    UsbRegDeviceList AllDevices = UsbDevice.AllLibUsbDevices;
                    for (int i = 0; i < AllDevices.Count; i++)
                    {
                        if (AllDevices[i].Device.Info.SerialString != null &&
                            AllDevices[i].Device.Info.SerialString.Equals(serial))
                        {
                            return (LibUsbDevice)AllDevices[i].Device;
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
                break;
            }
            return null;
        }

        /// <summary>
        /// Bytes that come before the payload in a frame: the 0xA5 start byte plus the four length
        /// bytes. The payload, and so the header word, starts at index 5.
        /// </summary>
        private const int MessageHeaderOffset = 5;

        /// <summary>
        /// Binds a callback to a caller ID, which travels in bits 16–30 of request and reply
        /// headers so that replies can be routed back.
        /// </summary>
        public class CallerDescriptor
        {
            /// <summary>
            /// Receives the whole frame buffer, including the start byte and length, so payload
            /// fields are read from offset 5 onwards.
            /// </summary>
            public delegate void Callback_t(byte[] packet);
            public int CallerID;
            public string Purpose;
            public Callback_t Callback;

            public CallerDescriptor(Callback_t callback, int callerID, string purpose)
            {
                Callback = callback; CallerID = callerID; Purpose = purpose;
            }

        };

        /// <summary>
        /// Caller table searched by CallbackDeliverer on every incoming frame; IDs in it are unique
        /// because RegisterCaller skips taken IDs.
        /// </summary>
        public List<CallerDescriptor> CallerDescriptors = new List<CallerDescriptor>();

        static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 32768 IDs, matching the 15 bits (16–30) that GetCallerID extracts from a header.
        /// </summary>
        private const int MaxCallerNum = 1 << 15;
        /// <summary>
        /// Starting point of the next ID search in RegisterCaller, moved forward on each call.
        /// </summary>
        private int PreferredCallerID = 0;
        public delegate void RegisterEventHandler();
        /// <summary>
        /// Optional notification run after a caller is added or removed.
        /// </summary>
        private RegisterEventHandler registerEventHandler;
        public const uint ProtocolVersion = 11000;
        public uint TargetProtocolVersion;

        /// <summary>
        /// Searches up to MaxCallerNum IDs, starting at PreferredCallerID and wrapping around, and
        /// adds a descriptor under the first ID not already in use. Throws once all 32768 IDs are
        /// taken.
        /// </summary>
        public int RegisterCaller(CallerDescriptor.Callback_t callback, string purpose)
        {
            bool isSuccess = false;
            int ID;
            for (ID = PreferredCallerID; ID < MaxCallerNum + PreferredCallerID; ID++)
            {
                int realID;
                // Folds the loop counter back into range. For example, with PreferredCallerID 10
                // the counter runs from 10 to 32777, and 32768 maps to 0.
                if (ID >= MaxCallerNum)
                {
                    realID = ID - MaxCallerNum;
                }
                else
                {
                    realID = ID;
                }
                if (CallerDescriptors.Exists(c => c.CallerID == realID) == false)
                {
                    CallerDescriptors.Add(new CallerDescriptor(callback, realID, purpose));
                    isSuccess = true;
                    // The debug log line is written only when a handler is set.
                    if (registerEventHandler != null)
                    {
                        registerEventHandler();
                        Logger.Debug("Registered caller with ID " + realID
                            + ", purpose: " + purpose);
                    }
                    break;
                }
            }
            // Moves the start of the next search forward by one and wraps to 0 when it reaches
            // 0xFF, so consecutive requests get different IDs even after the earlier ones are
            // freed.
            PreferredCallerID++;
            if (PreferredCallerID == 0xFF)
            {
                PreferredCallerID = 0;
            }
            if (isSuccess == false)
            {
                Logger.Error("Error registering new caller, purpose: " + purpose + " . Reason: Cannot fit in new caller.");
                throw new Exception("Cannot fit in new caller.");
            }
            return ID;
        }

        /// <summary>
        /// Removes the descriptor with the given ID and runs the change handler; throws when no
        /// such ID is registered.
        /// </summary>
        public int UnregisterCaller(int callerID)
        {
            CallerDescriptor desc = CallerDescriptors.Find(c => c.CallerID == callerID);
            if (desc == null)
            {
                string exception = "Error unregistering caller with ID " +
                    callerID.ToString()
                    + " . Reason: Specified caller ID doesn't exist";
                Logger.Error(exception);
                throw new Exception(exception);
            }
            CallerDescriptors.Remove(desc);
            if (registerEventHandler != null)
            {
                Logger.Debug("Unregistered caller with ID " + callerID + ", purpose: " + desc.Purpose);
                registerEventHandler();
            }
            return 0;
        }

        /// <summary>
        /// Replaces the callback of a registered caller, which GeneralRequest_Base uses to keep a
        /// caller alive for later frames. A null callback or an unknown ID throws.
        /// </summary>
        public int ChangeCallerCallback(int callerID, CallerDescriptor.Callback_t callback)
        {
            CallerDescriptor desc = CallerDescriptors.Find(c => c.CallerID == callerID);

            if (callback == null)
            {
                string exception = "Error changing callback with ID " +
                    callerID.ToString()
                    + ", purpose: " + desc.Purpose + ". Reason: Null new callback.";
                Logger.Error(exception);
                throw new Exception(exception);
            }

            if (desc == null)
            {
                string exception = "Error changing callback with ID " +
                    callerID.ToString()
                    + ". Reason: Specified caller ID doesn't exist";
                Logger.Error(exception);
                throw new Exception(exception);
            }
            desc.Callback = callback;
            Logger.Debug("Changed callback with ID " + callerID
                    + ", purpose: " + desc.Purpose);
            return 0;
        }


        /// <summary>
        /// Running byte counts, updated by the reader (headers and bodies) and by
        /// WriteControlMessageWithArguments (whole frames).
        /// </summary>
        public long Total_Write
        {
            get
            {
                return _total_write;
            }
        }

        public long Total_Read
        {
            get
            {
                return _total_read;
            }
        }

        /// <summary>
        /// Bytes per second over the last one-second interval of SpeedGaugeTimer.
        /// </summary>
        public long Write_Speed
        {
            get
            {
                return _write_speed;
            }
        }

        public long Read_Speed
        {
            get
            {
                return _read_speed;
            }
        }

        public long Read_Error
        {
            get
            {
                return _read_error;
            }
        }

        /// <summary>
        /// Copied from the LibUSB reader on each read pass; it stays 0 in serial mode.
        /// </summary>
        public long InterruptCount
        {
            get
            {
                return _interrupt_count;
            }
        }

        public long _total_write = 0;
        public long _total_read = 0;
        public long _write_speed = 0;
        public long _read_speed = 0;
        public long _read_error = 0;
        /// <summary>
        /// Held for each read pass of the background reader, for each frame write, and by
        /// CloseConnection, so device reads and writes never overlap.
        /// </summary>
        SemaphoreSlim DeviceOperationWaitHandle = new SemaphoreSlim(1, 1);
        SerialDataReceivedEventHandler SDREH;
        /// <summary>
        /// Held by CallbackDeliverer while a callback runs, and held on through the GeneralRequest
        /// handover until GeneralRequest_Base releases it.
        /// </summary>
        SemaphoreSlim DeviceChangingHandlerHandle = new SemaphoreSlim(1, 1);
        EventWaitHandle Non_Report_Message_Coming_Handle = new EventWaitHandle(false, EventResetMode.ManualReset);
        System.Timers.Timer SpeedGaugeTimer = new System.Timers.Timer(interval: 1000.0);
        byte[] Non_Report_Message = new byte[4096];
        /// <summary>
        /// Assembly buffer for one incoming frame; it is swapped for a new array after each frame
        /// is queued.
        /// </summary>
        byte[] DataReceivedHandler_Buffer = new byte[1024];
        Thread BackgroundSerialProcessThread;
        /// <summary>
        /// Binary signal, at most one count, that wakes the reader in InterruptRead mode; it is set
        /// by DataReceivedHandler and shared with the LibUSB reader.
        /// </summary>
        SemaphoreSlim DataReceivedSemaphore = new SemaphoreSlim(0, 1);

        long lst_total_write = 0;
        long lst_total_read = 0;
        long _interrupt_count = 0;

        /// <summary>
        /// Carries complete, verified frames from the reader thread to CallbackDeliverer, in
        /// arrival order.
        /// </summary>
        BufferBlock<byte[]> PacketQueue = new BufferBlock<byte[]>();
        /// <summary>
        /// Released by GeneralRequest_Base after a request is written, so that in RequestResponse
        /// mode the reader polls straight away instead of waiting up to 10 ms.
        /// </summary>
        public SemaphoreSlim WaitingForReplySemaphore = new SemaphoreSlim(0, 1);

        private ConcurrentQueue<int> DataReceiver_Queue = new ConcurrentQueue<int>();
        bool OnClosing;

        /// <summary>
        /// Read at the top of each reader pass, so a change takes effect on the next pass. The
        /// default is BulkRead.
        /// </summary>
        public DataReceiver_Mode ReceiverMode;

        private void Timer_Gauge_Elapsed(Object sender, Object e)
        {
            // Called once per second by SpeedGaugeTimer, so the difference is bytes per second.
            _read_speed = _total_read - lst_total_read;
            _write_speed = _total_write - lst_total_write;
            lst_total_read = _total_read;
            lst_total_write = _total_write;
        }

        /// <summary>
        /// LibUSB set-up: claims the first interface of the first configuration (throwing if the
        /// claim fails), opens endpoint 1 for reading and writing, then starts the speed timer, the
        /// reader thread and the dispatch loop.
        /// </summary>
        private void _TorvevanProtocol(LibUsbDevice device, RegisterEventHandler handler)
        {
            _driverMode = DriverMode.LibUSB;
            if (device.ClaimInterface(device.Configs[0].InterfaceInfoList[0].Descriptor.InterfaceID) == false)
            {
                throw new Exception("Target device is claimed.");
            }
            // The read buffer is 4096 bytes, while one frame must fit the 1024-byte assembly
            // buffer.
            targetEndpointReader = device.OpenEndpointReader(ReadEndpointID.Ep01);
            targetEndpointWriter = device.OpenEndpointWriter(WriteEndpointID.Ep01);
            targetEndpointReader.ReadBufferSize = 4096;
            registerEventHandler = handler;
            targetDevice = device;

            // Created here but not attached to any event on this path; in LibUSB mode the reader
            // is woken through DataReceivedSemaphore.
            SDREH = new SerialDataReceivedEventHandler(DataReceivedHandler);

            SpeedGaugeTimer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Gauge_Elapsed);
            SpeedGaugeTimer.AutoReset = true;
            SpeedGaugeTimer.Enabled = true;

            BackgroundSerialProcessThread = new Thread(new ThreadStart(DataReceived_Background_Handler));
            BackgroundSerialProcessThread.Start();
            // Not awaited: the dispatch loop runs until it reaches its first await and then
            // continues on its own while the constructor returns.
            CallbackDeliverer();
        }
        /// <summary>
        /// Both fields share offset 0, so writing the float and reading the uint gives the float's
        /// raw bit pattern.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct UIntFloat
        {
            [FieldOffset(0)]
            public float FloatValue;

            [FieldOffset(0)]
            public uint IntValue;

        }
        /// <summary>
        /// Returns the IEEE 754 bits of a float, for example 1.0f gives 0x3F800000, so the value
        /// can travel as a uint argument word.
        /// </summary>
        public static uint ForceFloatAsUInt32(float val)
        {
            UIntFloat uf;
            uf.IntValue = 0;
            uf.FloatValue = val;
            return uf.IntValue;
        }

        public TorvevanProtocol(LibUsbDevice device, RegisterEventHandler handler)
        {
            _TorvevanProtocol(device, handler);
        }
        public TorvevanProtocol(LibUsbDevice device)
        {
            _TorvevanProtocol(device, null);
        }

        /// <summary>
        /// Chooses the initialiser from the scanned device's driver mode; a mode other than LibUSB
        /// or SerialPort leaves the object uninitialised.
        /// </summary>
        public TorvevanProtocol(TorvevanDeviceScanHelper.TorvevanDevice device, RegisterEventHandler handler)
        {
            if (device.Driver_Mode == DriverMode.LibUSB)
            {
                _TorvevanProtocol((LibUsbDevice)device.Device, handler);
            }
            else if (device.Driver_Mode == DriverMode.SerialPort)
            {
                _TorvevanProtocol((SerialPort)device.Device, handler);
            }
        }
        /// <summary>
        /// Serial set-up: sets buffer sizes and timeouts, opens the port, drops any stale bytes in
        /// both directions, hooks DataReceived, then starts the timer, the reader thread and the
        /// dispatch loop in the same way as the LibUSB path.
        /// </summary>
        public void _TorvevanProtocol(SerialPort port, RegisterEventHandler handler)
        {
            _driverMode = DriverMode.SerialPort;
            targetPort = port;
            registerEventHandler = handler;
            targetPort.WriteBufferSize = 65536;
            targetPort.ReadBufferSize = 1024000;
            targetPort.WriteTimeout = 1000;
            targetPort.ReadTimeout = 0;
            targetPort.BaudRate = 11520000;

            targetPort.Open();
            targetPort.DiscardInBuffer();
            targetPort.DiscardOutBuffer();
            SDREH = new SerialDataReceivedEventHandler(DataReceivedHandler);
            targetPort.DataReceived += SDREH;
            // A threshold of 1 raises DataReceived as soon as any byte arrives, which lets
            // InterruptRead mode react to every byte.
            targetPort.ReceivedBytesThreshold = 1;


            SpeedGaugeTimer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Gauge_Elapsed);
            SpeedGaugeTimer.AutoReset = true;
            SpeedGaugeTimer.Enabled = true;

            BackgroundSerialProcessThread = new Thread(new ThreadStart(DataReceived_Background_Handler));
            BackgroundSerialProcessThread.Start();

            CallbackDeliverer();

        }
        public TorvevanProtocol(SerialPort port, RegisterEventHandler handler)
        {
            _TorvevanProtocol(port, handler);
        }
        public TorvevanProtocol(SerialPort port)
        {
            _TorvevanProtocol(port, null);
        }

        /// <summary>
        /// Stops the speed timer and then waits for DeviceOperationWaitHandle, so the close cannot
        /// start during a read pass or a frame write. The handle is not released afterwards, which
        /// keeps later reader passes and writes waiting.
        /// </summary>
        public async Task CloseConnection()
        {

            Logger.Debug("On dispose.");
            SpeedGaugeTimer.Enabled = false;
            SpeedGaugeTimer = null;
            await DeviceOperationWaitHandle.WaitAsync();
            Logger.Debug("No transmission now. Closing...");
            OnClosing = true;
            CloseSerialOnExit();
            Logger.Debug("Closed.");
        }

        /// <summary>
        /// Builds an exception whose message names the reply classifier, and stores the caller name
        /// and raw reply in Exception.Data so handlers can inspect the frame.
        /// </summary>
        public void ThrowUnexpectedReply(string caller, byte[] packet)
        {
            var exception = new Exception(caller + ": Unexpected reply.\r\n" +
                        "Remote:「" + GetPacketRequestReplyType(GetPacketHeader(packet)).ToString() + "」"
                    );
            exception.Data.Add("Caller", caller);
            exception.Data.Add("Reply", packet);
            throw exception;
        }

        public void ThrowReplyTimeout(string caller)
        {
            Exception exception = new Exception(caller + ": Wait for reply timeout.");
            throw exception;
        }

        /// <summary>
        /// Checks the frame's XOR byte: the XOR of all payload bytes must equal the byte right
        /// after the payload. For example, payload 01 02 03 needs 00 at index 8.
        /// </summary>
        private bool PacketVerify(byte[] packet)
        {
            // This writes the shared length field, giving it the value the reader already parsed
            // from the same buffer.
            length = ReadUInt32FromByteArray(packet, 1);
            byte xor = 0;
            for (uint p = MessageHeaderOffset; p < length + MessageHeaderOffset; p++)
            {
                xor = (byte)(xor ^ packet[p]);
            }
            if (xor == packet[length + MessageHeaderOffset])
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Formats bytes as lower-case hex, each followed by a space; for example { 0xA5, 0x0C }
        /// gives "a5 0c ".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
            {
                hex.AppendFormat("{0:x2} ", b);
            }
            return hex.ToString();
        }

        /// <summary>
        /// Endless dispatch loop that takes frames from PacketQueue one at a time. Because the next
        /// frame is not taken until the current callback returns and the handle is released,
        /// callbacks run one after another in arrival order.
        /// </summary>
        private async Task CallbackDeliverer()
        {
            while (true)
            {
                byte[] packet = await PacketQueue.ReceiveAsync();
                uint PacketHeader = GetPacketHeader(packet);
                // The caller ID comes from bits 16–30 of the header, for example 0x8003000B gives
                // caller 3.
                uint callerID = GetCallerID(PacketHeader);
                // DeviceChangingHandlerHandle is held while the callback runs, so callers cannot be
                // added or removed during dispatch. For a GeneralRequest the callback takes the
                // handle a second time, and GeneralRequest_Base releases it after it has read the
                // reply.
                await DeviceChangingHandlerHandle.WaitAsync();

                CallerDescriptor caller = CallerDescriptors.Find(c => c.CallerID == callerID);
                if (caller != null && caller.Callback != null)
                {
                    // A throwing callback must not end this loop with the handle held.
                    try
                    {
                        caller.Callback(packet);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Callback for ID " + string.Format("{0:X}", callerID) + " threw: " + e.ToString());
                    }
                }
                else
                {
                    // A frame whose caller has already been unregistered, for example a reply
                    // arriving after its request timed out, is dropped here.
                    Logger.Error("Cannot find callback for ID " + string.Format("{0:X}", callerID));
                }
                DeviceChangingHandlerHandle.Release();
            }
        }
        /// <summary>
        /// Reader loop: on each pass it waits according to ReceiverMode, takes the device handle
        /// and pulls as many complete frames as are buffered. Parsing state (length_determined,
        /// length) survives between passes, so a frame that arrives across several passes is picked
        /// up where the last pass stopped.
        /// </summary>
        async void DataReceived_Background_Handler()
        {
            LibUSBBulkReader libusbBulkPort = null;
            SerialPortBulkReader serialBulkPort = null;

            // A LibUSB reader or a serial reader is built once at start; only the one matching the
            // driver mode is used afterwards.
            if (PresentDriverMode == DriverMode.LibUSB)
            {
                libusbBulkPort = new LibUSBBulkReader(targetEndpointReader, DataReceivedSemaphore);
            }
            else if (PresentDriverMode == DriverMode.SerialPort)
            {
                serialBulkPort = new SerialPortBulkReader(targetPort);
            }
            else
            {
                throw new Exception("Present mode not supported.");
            }
            while (true)
            {
                // In BulkRead mode the reader polls every 10 ms. In InterruptRead mode it wakes on
                // the data-received signal or after at most 10 ms, in RequestResponse mode on a
                // request having been written (WaitingForReplySemaphore) or after at most 10 ms.
                switch (ReceiverMode)
                {
                    case DataReceiver_Mode.BulkRead:
                        await Task.Delay(10);
                        break;
                    case DataReceiver_Mode.InterruptRead:
                        await DataReceivedSemaphore.WaitAsync(10);
                        break;
                    case DataReceiver_Mode.RequestResponse:
                        await WaitingForReplySemaphore.WaitAsync(10);
                        break;
                }

                // Taken synchronously so no frame write can run while this pass reads from the
                // device.
                DeviceOperationWaitHandle.Wait();
                if (PresentDriverMode == DriverMode.LibUSB)
                {
                    _interrupt_count = libusbBulkPort.InterruptCount;
                    libusbBulkPort.Prepare_BulkRead();
                }
                else if (PresentDriverMode == DriverMode.SerialPort)
                {
                    try
                    {
                        serialBulkPort.Prepare_BulkRead();
                    }
                    catch (InvalidOperationException e)
                    {
                        Logger.Error("COM Port Error, DataReceived_Background_Handler exits.\r\n" + e.ToString());
                        DeviceOperationWaitHandle.Release();
                        break;
                    }
                    // Sets the DataReceived trigger back to a single byte before each serial pass.
                    targetPort.ReceivedBytesThreshold = 1;
                }
                try
                {
                    // Each iteration handles one phase of a frame: the 5-byte prefix, or the
                    // payload plus XOR and tail. It stops when too few bytes are buffered for the
                    // next phase.
                    while (true)
                    {
                        int BytesToRead;
                        if (PresentDriverMode == DriverMode.LibUSB)
                        {
                            BytesToRead = libusbBulkPort.BytesToRead;
                        }
                        else
                        {
                            BytesToRead = serialBulkPort.BytesToRead;
                        }
                        if (BytesToRead == 0)
                        {
                            break;
                        }

                        // Nothing is read until the whole 5-byte prefix is present, so the start
                        // byte and length are always read together.
                        if (length_determined == false &&
                            BytesToRead < MessageHeaderOffset)
                        {
                            break;
                        }

                        if (length_determined == false)
                        {
                            if (PresentDriverMode == DriverMode.LibUSB)
                            {
                                libusbBulkPort.Read(DataReceivedHandler_Buffer, 0, MessageHeaderOffset);
                            }
                            else
                            {
                                serialBulkPort.Read(DataReceivedHandler_Buffer, 0, MessageHeaderOffset);
                            }
                            BytesToRead -= MessageHeaderOffset;
                            _total_read += MessageHeaderOffset;
                            // A wrong start byte throws into the catch below, which counts an
                            // error and resets the parsing state; the 5 bytes already read are not
                            // put back.
                            if (DataReceivedHandler_Buffer[0] != 0xA5)
                            {
                                throw new Exception("packet header error: \r\n" +
                                ByteArrayToString(DataReceivedHandler_Buffer.Take(MessageHeaderOffset).ToArray()));
                            }
                            length = ReadUInt32FromByteArray(DataReceivedHandler_Buffer, 1);
                            // The buffer holds 1024 bytes and a frame is payload + 7 bytes, so
                            // payloads larger than 1017 bytes are rejected. At 1017 the frame ends
                            // exactly at index 1023.
                            if (length > (uint)(DataReceivedHandler_Buffer.Length - 7))
                            {
                                length = 0;
                                throw new Exception("packet length error: \r\n" +
                                ByteArrayToString(DataReceivedHandler_Buffer.Take(MessageHeaderOffset).ToArray()));
                            }
                            length_determined = true;
                        }

                        if (length_determined == true)
                        {
                            // The rest of the frame is the payload plus one XOR byte and one 0x5A
                            // tail byte, hence length + 2.
                            if (BytesToRead < (length + 2))
                            {
                                break;
                            }
                            if (PresentDriverMode == DriverMode.LibUSB)
                            {
                                // Appends the rest of the frame after the 5-byte prefix, so the
                                // buffer then holds the whole frame in transmit layout.
                                libusbBulkPort.Read(DataReceivedHandler_Buffer, MessageHeaderOffset, (int)(length) + 2);
                            }
                            else
                            {
                                serialBulkPort.Read(DataReceivedHandler_Buffer, MessageHeaderOffset, (int)(length) + 2);
                            }
                            _total_read += length + 2;
                            // The tail is the last byte of the frame, at index 5 + length + 1; for
                            // a 4-byte payload that is index 10.
                            if (DataReceivedHandler_Buffer[MessageHeaderOffset + length + 2 - 1] != 0x5A)
                            {
                                throw new Exception("packet tail error: \r\n" +
                                ByteArrayToString(DataReceivedHandler_Buffer.Skip(MessageHeaderOffset).Take((int)length + 2).ToArray())
                                    );
                            }
                            if (!PacketVerify(DataReceivedHandler_Buffer))
                            {
                                throw new Exception("packet verify error: \r\n" +
                                ByteArrayToString(DataReceivedHandler_Buffer.Skip(MessageHeaderOffset).Take((int)length + 2).ToArray())
                                    );
                            }
                            if (lst_packet_error)
                            {
                                lst_packet_error = false;
                                Logger.Info("Receiver recovered from last receive error.");
                            }

                            // The buffer itself is queued, so a new array is allocated next and
                            // the queued frame is not overwritten by the next frame.
                            await PacketQueue.SendAsync(DataReceivedHandler_Buffer);
                            DataReceivedHandler_Buffer = new byte[1024];
                            length = 0;
                            length_determined = false;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any parse or read failure in this pass is counted in Read_Error before the
                    // state is reset.
                    _read_error++;
                    // A frame that failed its tail or checksum was read whole, so the next one
                    // starts with a fresh header.
                    ResetPacketHandler();
                }

                try
                {
                    // Release throws if the semaphore is already at its maximum count; in that
                    // case a new semaphore with one free slot replaces it.
                    DeviceOperationWaitHandle.Release();
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString());
                    DeviceOperationWaitHandle = new SemaphoreSlim(1, 1);
                }
            }
        }

        /// <summary>
        /// Attached to the serial DataReceived event; it wakes the reader in InterruptRead mode.
        /// </summary>
        void DataReceivedHandler(object sender, EventArgs e)
        {
            // The semaphore allows one count, so a second Release before the reader consumes the
            // first would throw; checking CurrentCount first keeps repeated events from doing
            // that.
            if (DataReceivedSemaphore.CurrentCount == 0)
            {
                DataReceivedSemaphore.Release();
            }
        }

        /// <summary>
        /// True once a frame's 5-byte prefix has been read and length holds its payload size; reset
        /// after each queued frame and after every error.
        /// </summary>
        volatile bool length_determined = false;
        volatile bool lst_packet_error = false;
        uint length;

        /// <summary>
        /// Drops any partly parsed frame so the next read expects a fresh 0xA5 prefix.
        /// </summary>
        void ResetPacketHandler()
        {
            length_determined = false;
            length = 0;
        }

        /// <summary>
        /// Releases the transport: in LibUSB mode it closes the device and releases its interface;
        /// in serial mode it unhooks DataReceived (ignoring any failure), stops the reader thread
        /// and closes the port.
        /// </summary>
        void CloseSerialOnExit()
        {
            if (PresentDriverMode == DriverMode.LibUSB)
            {
                targetDevice.Close();
                targetDevice.ReleaseInterface();
            }
            else if (PresentDriverMode == DriverMode.SerialPort)
            {
                try
                {
                    targetPort.DataReceived -= SDREH;
                }
                catch (Exception)
                {

                }
                if (BackgroundSerialProcessThread != null)
                {
                    BackgroundSerialProcessThread.Abort();
                }
                targetPort.Close();
            }

        }

        /// <summary>
        /// Sends PING with no arguments and returns true only for a PING reply; timeouts from
        /// GeneralRequest propagate as exceptions.
        /// </summary>
        public async Task<bool> Ping()
        {
            GeneralRequestResult result = await GeneralRequest("Ping", Request.PING, new uint[0]);

            if (!IsRequestReplyType(GetPacketHeader(result.Reply), RequestReply.PING))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a UTF-8 string to the device packed into 32-bit words, and throws unless the reply
        /// is DONE.
        /// </summary>
        public async Task<bool> MP_Pop_Error(string error)
        {
            byte[] data = Encoding.UTF8.GetBytes(error);
            int lenData = data.Length;
            // Gives lenData/4 + 2 words, which leaves at least 5 zero bytes after the text. For
            // example, 7 bytes of text take 3 words (12 bytes), leaving 5 zeros, and 8 bytes take
            // 4 words, leaving 8.
            uint[] token = new uint[lenData / 4 + 2];
            Buffer.BlockCopy(data, 0, token, 0, lenData);

            GeneralRequestResult result = await GeneralRequest("MP_Pop_Error", Request.POP_MP_ERROR, token);

            if (!IsRequestReplyType(GetPacketHeader(result.Reply), RequestReply.DONE))
            {
                ThrowUnexpectedReply("MP_Pop_Error: ", result.Reply);
            }
            return true;
        }

        /// <summary>
        /// Returns true only if the device answers EXIT_BOOTLOADER with ACCEPT.
        /// </summary>
        public async Task<bool> ExitBootloader()
        {
            GeneralRequestResult result = await GeneralRequest("EnterBootloader", Request.EXIT_BOOTLOADER, new uint[0]);

            if (!IsRequestReplyType(GetPacketHeader(result.Reply), RequestReply.ACCEPT))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only if the device answers ENTER_BOOTLOADER with ACCEPT.
        /// </summary>
        public async Task<bool> EnterBootloader()
        {
            GeneralRequestResult result = await GeneralRequest("EnterBootloader", Request.ENTER_BOOTLOADER, new uint[0]);

            if (!IsRequestReplyType(GetPacketHeader(result.Reply), RequestReply.ACCEPT))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a register as 32-bit words. Throws unless the reply is RTVAL, then returns every
        /// word that follows the reply header.
        /// </summary>
        public async Task<uint[]> ReadRegister(Reg reg)
        {
            GeneralRequestResult result = await GeneralRequest("ReadRegister", Request.READ_REG, new uint[] { (uint)reg });

            if (!IsRequestReplyType(GetPacketHeader(result.Reply), RequestReply.RTVAL))
            {
                ThrowUnexpectedReply("ReadRegister", result.Reply);
            }
            // The payload length includes the 4-byte header, so a 12-byte payload gives (12 - 4) /
            // 4 = 2 values.
            uint length = (GetPacketLength(result.Reply) - 4) / 4;
            uint[] resultArray = new uint[length];
            for (int i = 0; i < length; i++)
            {
                // Values start at offset 9: 5 prefix bytes plus the 4-byte header. The second
                // value is at 13.
                resultArray[i] = ReadUInt32FromByteArray(result.Reply, 9 + i * 4);
            }
            return resultArray;
        }

        /// <summary>
        /// Same request and reply layout as ReadRegister, but each returned word is decoded as a
        /// float.
        /// </summary>
        public async Task<float[]> ReadFloatRegister(Reg reg)
        {
            GeneralRequestResult result = await GeneralRequest("ReadRegister", Request.READ_REG, new uint[] { (uint)reg });

            if (!IsRequestReplyType(GetPacketHeader(result.Reply), RequestReply.RTVAL))
            {
                ThrowUnexpectedReply("ReadRegister", result.Reply);
            }
            uint length = (GetPacketLength(result.Reply) - 4) / 4;
            float[] resultArray = new float[length];
            for (int i = 0; i < length; i++)
            {
                resultArray[i] = ReadFloatFromByteArray(result.Reply, 9 + i * 4);
            }
            return resultArray;
        }

        /// <summary>
        /// Returns only the first word; a reply that carries no values makes the index throw
        /// IndexOutOfRangeException.
        /// </summary>
        public async Task<uint> ReadU32Register(Reg reg)
        {
            return (await ReadRegister(reg))[0];
        }

        /// <summary>
        /// Sends the register number followed by the given values; throws unless the reply is DONE,
        /// and returns the first word after the reply header.
        /// </summary>
        public async Task<uint> WriteRegister(Reg reg, uint[] value)
        {
            uint[] token = new uint[1 + value.Length];
            token[0] = (uint)reg;
            for (int i = 0; i < value.Length; i++)
            {
                token[i + 1] = value[i];
            }
            GeneralRequestResult result = await GeneralRequest("WriteRegister", Request.WRITE_REG, token);

            if (!IsRequestReplyType(GetPacketHeader(result.Reply), RequestReply.DONE))
            {
                ThrowUnexpectedReply("WriteRegister", result.Reply);
            }
            return ReadUInt32FromByteArray(result.Reply, 9);
        }

        /// <summary>
        /// Tries Reset up to twice and returns true as soon as one attempt succeeds.
        /// </summary>
        public async Task<bool> ResetAttempt()
        {
            bool IsSuccess;
            IsSuccess = await Reset();
            if (IsSuccess)
            {
                return true;
            }
            else
            {
                IsSuccess = await Reset();
                if (IsSuccess)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends RESET with a 200 ms reply timeout and turns every failure, including a timeout,
        /// into false.
        /// </summary>
        public async Task<bool> Reset()
        {
            try
            {
                GeneralRequestResult result = await GeneralRequest("Reset", Request.RESET, new uint[0], 200);
                if (!IsRequestReplyType(GetPacketHeader(result.Reply), RequestReply.DONE))
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            { // timeout is expected due to immediate power reduction
                Logger.Warn("Reset failure");
                return false;
            }
        }

        /// <summary>
        /// Reply buffer for the request currently in flight; GeneralRequestCallback fills it and
        /// GeneralRequest_Base copies it out. There is only one, so only one general request can be
        /// waiting at a time.
        /// </summary>
        volatile byte[] GeneralRequestCallBackPacket;

        /// <summary>
        /// Callback of every temporary caller registered by GeneralRequest_Base. Because it is
        /// async void, CallbackDeliverer's call returns at the await below; the wait completes only
        /// after CallbackDeliverer releases the handle, and the handle then stays taken until
        /// GeneralRequest_Base releases it.
        /// </summary>
        async void GeneralRequestCallback(byte[] packet)
        {
            // Frames are at most 1024 bytes and the target holds 4096, so the copy fits.
            packet.CopyTo(GeneralRequestCallBackPacket, 0);
            await DeviceChangingHandlerHandle.WaitAsync();
            GeneralRequestEventWaitHandle.Release();
        }

        /// <summary>
        /// Returned CallerID lets a caller that used a Maintain overload unregister the kept caller
        /// later.
        /// </summary>
        public class GeneralRequestResult
        {
            public byte[] Reply;
            public int CallerID;
        }

        /// <summary>
        /// Limits general requests to one at a time, because the reply buffer and event handle are
        /// shared fields.
        /// </summary>
        SemaphoreSlim GeneralRequestAntiReentryHandle;

        SemaphoreSlim GeneralRequestEventWaitHandle;
        /// <summary>
        /// Sends one request and waits for its reply. In order, it registers a temporary caller,
        /// writes the request, wakes the reader, and waits up to timeout ms for the callback. After
        /// the reply it either unregisters the caller (Destroy) or moves it onto cb (Maintain),
        /// then returns a private copy of the reply.
        /// </summary>
        public async Task<GeneralRequestResult> GeneralRequest_Base(string yourname, Request req,
            uint[] args, GeneralRequestCallbackType cbt, int timeout,
            CallerDescriptor.Callback_t cb)
        {
            // Created on first use.
            if (GeneralRequestAntiReentryHandle == null)
            {
                GeneralRequestAntiReentryHandle = new SemaphoreSlim(1, 1);
            }
            await GeneralRequestAntiReentryHandle.WaitAsync(timeout);
            GeneralRequestCallBackPacket = new byte[4096];
            string caller_name = "GeneralRequest[" + yourname + "]";
            int callerID = RegisterCaller(GeneralRequestCallback, caller_name);
            // Created before the request is written, so a reply that arrives quickly still finds a
            // handle to release.
            GeneralRequestEventWaitHandle = new SemaphoreSlim(0, 1);
            try
            {
                // If the write fails, the caller and the anti-reentry slot are given back before
                // the exception is rethrown.
                await WriteRequestMessage((uint)callerID, req, args);
            }
            catch (Exception)
            {
                UnregisterCaller(callerID);
                GeneralRequestAntiReentryHandle.Release();
                throw;
            }
            // Release is skipped while a count is already pending, because the semaphore allows at
            // most one.
            if (WaitingForReplySemaphore.CurrentCount == 0)
            {
                WaitingForReplySemaphore.Release();
            }
            // On timeout the caller is removed, the anti-reentry handle is released and an exception
            // is thrown.
            if (await GeneralRequestEventWaitHandle.WaitAsync(timeout) == false)
            {
                UnregisterCaller(callerID);
                GeneralRequestAntiReentryHandle.Release();
                ThrowReplyTimeout(caller_name);
            }
            if (cbt == GeneralRequestCallbackType.Destroy)
            {
                UnregisterCaller(callerID);
            }
            else if (cbt == GeneralRequestCallbackType.Maintain)
            {
                // With Maintain, the same caller ID stays registered and later frames carrying it
                // go to cb.
                ChangeCallerCallback(callerID, cb);
            }
            // Ends the hold that GeneralRequestCallback took; from here CallbackDeliverer can
            // dispatch the next frame.
            DeviceChangingHandlerHandle.Release();
            // The reply is copied into a new array so that the later reuse of the shared fields
            // cannot change what is returned.
            byte[] ret = new byte[4096];
            GeneralRequestCallBackPacket.CopyTo(ret, 0);
            GeneralRequestEventWaitHandle = null;
            GeneralRequestCallBackPacket = null;
            GeneralRequestAntiReentryHandle.Release();
            GeneralRequestResult result = new GeneralRequestResult() { Reply = ret, CallerID = callerID };
            return result;
        }

        /// <summary>
        /// Default timeout is 10000 ms, and the temporary caller is removed after the reply.
        /// </summary>
        public async Task<GeneralRequestResult> GeneralRequest(string yourname, Request req, params uint[] args)
        {
            return await GeneralRequest_Base(yourname, req, args, GeneralRequestCallbackType.Destroy, 10000, null);
        }

        public async Task<GeneralRequestResult> GeneralRequest(string yourname, Request req,
            uint[] args, int timeout)
        {
            return await GeneralRequest_Base(yourname, req, args, GeneralRequestCallbackType.Destroy, timeout, null);
        }

        /// <summary>
        /// Overloads that take a callback keep the caller registered for later frames (Maintain).
        /// </summary>
        public async Task<GeneralRequestResult> GeneralRequest(string yourname, Request req,
            uint[] args, int timeout, CallerDescriptor.Callback_t cb)
        {
            return await GeneralRequest_Base(yourname, req, args, GeneralRequestCallbackType.Maintain, timeout, cb);
        }

        public async Task<GeneralRequestResult> GeneralRequest(string yourname, Request req,
            uint[] args, CallerDescriptor.Callback_t cb)
        {
            return await GeneralRequest_Base(yourname, req, args, GeneralRequestCallbackType.Maintain, 10000, cb);
        }

        /// <summary>
        /// Wraps a payload in a frame of payload + 7 bytes. For a 4-byte payload the frame is 11
        /// bytes: A5, four length bytes, the payload at indexes 5–8, the XOR at 9 and 5A at 10.
        /// </summary>
        private byte[] Packet_Up(byte[] payload)
        {
            byte xor = 0;
            byte[] packet = new byte[payload.Length + 7];
            int len = payload.Length;
            for (int i = 0; i < len; i++)
            {
                xor ^= payload[i];
            }
            // The length field counts only the payload, not the prefix, XOR or tail, which is the
            // value the reader and GetPacketLength expect.
            packet[0] = 0xA5;
            U32_t len_u32 = new U32_t();
            len_u32.data = (UInt32)len;
            byte[] bytesOfLen;
            ByteStructConverter byteStructOperator = new ByteStructConverter();
            bytesOfLen = byteStructOperator.StructToBytes(len_u32);
            for (int i = 0; i < 4; i++)
            {
                packet[i + 1] = bytesOfLen[i];
            }
            for (int i = 0; i < len; i++)
            {
                packet[i + MessageHeaderOffset] = payload[i];
            }
            packet[len + MessageHeaderOffset] = xor;
            packet[len + 6] = 0x5A;
            return packet;

        }

        /// <summary>
        /// Uses BitConverter, so the bytes are read in the host's byte order.
        /// </summary>
        public static UInt32 ReadUInt32FromByteArray(byte[] array, int offset)
        {
            return BitConverter.ToUInt32(array, offset);
        }

        /// <summary>
        /// Copies four bytes starting at offset and converts them into a float through
        /// ByteStructConverter and float_t.
        /// </summary>
        public static float ReadFloatFromByteArray(byte[] array, int offset)
        {
            byte[] fourBytes = array.Skip(offset).Take(4).ToArray();

            ByteStructConverter byteStructOperator = new ByteStructConverter();

            float_t newFloat = (float_t)byteStructOperator.BytesToStruct(fourBytes, typeof(float_t));
            return newFloat.data;
        }

        private byte[] ByteArrayFromUInt32(UInt32 value)
        {
            U32_t newInt = new U32_t();
            ByteStructConverter byteStructOperator = new ByteStructConverter();
            newInt.data = value;
            return byteStructOperator.StructToBytes(newInt);
        }

        /// <summary>
        /// Header word is the first four payload bytes, at offset 5 of a frame.
        /// </summary>
        public static UInt32 GetPacketHeader(byte[] packet)
        {
            return ReadUInt32FromByteArray(packet, MessageHeaderOffset);
        }

        /// <summary>
        /// Payload length from bytes 1–4, excluding the 5-byte prefix, the XOR byte and the tail.
        /// </summary>
        public static UInt32 GetPacketLength(byte[] packet)
        {
            return ReadUInt32FromByteArray(packet, 1);
        }

        /// <summary>
        /// A header with bit 31 set is a reply, and its low byte is the classifier; for example
        /// 0x8003000B is RTVAL (11). A header with bit 31 clear gives NOT_REPLY.
        /// </summary>
        public static RequestReply GetPacketRequestReplyType(UInt32 header)
        {
            if ((header & 0x80000000) == 0)
            {
                return RequestReply.NOT_REPLY;
            }
            return (RequestReply)(header & 0xFF);
        }

        /// <summary>
        /// Masks bits 16–30 and shifts them down, giving a value from 0 to 32767.
        /// </summary>
        uint GetCallerID(uint header)
        {
            return (header & 0x7FFF0000) >> 16;
        }

        void CopyUInt32ToByteArray(UInt32 value, ref byte[] target, int offset)
        {
            byte[] token = ByteArrayFromUInt32(value);
            for (int i = 0; i < 4; i++)
            {
                target[i + offset] = token[i];
            }
        }

        /// <summary>
        /// Builds the payload as the header word followed by the argument words, frames it and
        /// writes it while holding DeviceOperationWaitHandle, so the write cannot overlap a reader
        /// pass.
        /// </summary>
        async Task WriteControlMessageWithArguments(UInt32 header, UInt32[] arguments)
        {
            byte[] command = new byte[4 + arguments.Length * 4];
            CopyUInt32ToByteArray(header, ref command, 0);
            for (int i = 0; i < arguments.Length; i++)
            {
                CopyUInt32ToByteArray(arguments[i], ref command, (i + 1) * 4);
            }
            await DeviceOperationWaitHandle.WaitAsync();
            byte[] packet = Packet_Up(command);
            try
            {
                if (PresentDriverMode == DriverMode.LibUSB)
                {
                    int transferred;
                    // In LibUSB mode the write has a 5000 ms timeout, and anything short of the
                    // full frame throws; the finally block still releases the handle.
                    if (targetEndpointWriter.Write(packet, 5000, out transferred) != ErrorCode.None || transferred != packet.Length)
                    {
                        throw new Exception("USB write error: " + transferred + " of " + packet.Length + " bytes written.");
                    }
                }
                else
                {
                    await targetPort.BaseStream.WriteAsync(packet, 0, packet.Length);
                }
                _total_write += packet.Length;
            }
            finally
            {
                DeviceOperationWaitHandle.Release();
            }
        }

        public async Task WriteRequestMessage(UInt32 callerID, Request reqType, params UInt32[] arguments)
        {
            // Packs caller ID, request code and prime type into one word; for example caller 3
            // with READ_REG gives 0x00030501.
            uint header = (callerID << 16) | (((uint)(reqType)) << 8) | ((uint)PrimeType.REQUEST);
            await WriteControlMessageWithArguments(header, arguments);
        }

        /// <summary>
        /// True only for a reply header (bit 31 set) whose low byte equals the given classifier.
        /// </summary>
        public static bool IsRequestReplyType(UInt32 header, RequestReply type)
        {
            if ((header & 0x80000000) == 0)
            {
                return false;
            }
            if ((header & 0xFF) != (UInt32)type)
            {
                return false;
            }
            return true;
        }

    }
}
