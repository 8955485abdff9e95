// Stand-in for the LibUsbDotNet 2.x package, which is not served here: only the types and members
// that TorvevanLib and MinoNia call. Its device list is read from the environment variable
// TORVEVAN_USB_DEVICES ("SERIALNUMBER=/path/of/pty;..."), one device per entry (VID 0483, PID
// FFFF); a device's endpoints read and write that path, so the simulated meter in stubs/ answers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using LibUsbDotNet.Info;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public abstract class UsbDevice
    {
        public static UsbRegDeviceList AllLibUsbDevices
        {
            get
            {
                var list = new UsbRegDeviceList();
                var setting = Environment.GetEnvironmentVariable("TORVEVAN_USB_DEVICES") ?? "";
                foreach (var entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = entry.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        list.Add(new UsbRegistry(parts[0], parts[1]));
                    }
                }
                return list;
            }
        }

        protected readonly string path;
        private readonly List<UsbEndpointBase> endpoints = new List<UsbEndpointBase>();

        protected UsbDevice(string serial, string path)
        {
            this.path = path;
            Info = new UsbDeviceInfo(serial);
            Configs = new ReadOnlyCollection<UsbConfigInfo>(new[] { new UsbConfigInfo() });
        }

        public UsbDeviceInfo Info { get; }

        public ReadOnlyCollection<UsbConfigInfo> Configs { get; }

        /// <summary>
        /// The endpoint ID is ignored in this stub, so every reader opens the one device path,
        /// unlike LibUsbDotNet, which opens the endpoint that is named.
        /// </summary>
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpoint)
        {
            var reader = new UsbEndpointReader(path);
            endpoints.Add(reader);
            return reader;
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpoint)
        {
            var writer = new UsbEndpointWriter(path);
            endpoints.Add(writer);
            return writer;
        }

        public bool Close()
        {
            endpoints.ForEach(e => e.Dispose());
            endpoints.Clear();
            return true;
        }
    }

    public abstract class UsbEndpointBase : IDisposable
    {
        protected Stream stream;

        public virtual void Dispose()
        {
            stream?.Dispose();
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        private readonly string path;
        private Thread readThread;
        private volatile bool enabled;

        internal UsbEndpointReader(string path)
        {
            this.path = path;
        }

        public event EventHandler<EndpointDataEventArgs> DataReceived;

        public int ReadBufferSize { get; set; } = 4096;

        public ThreadPriority ReadThreadPriority { get; set; } = ThreadPriority.Normal;

        /// <summary>
        /// Setting it true starts the thread that reads the device and raises DataReceived.
        /// </summary>
        public bool DataReceivedEnabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                if (value && readThread == null)
                {
                    stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                    readThread = new Thread(ReadLoop) { IsBackground = true, Priority = ReadThreadPriority };
                    readThread.Start();
                }
            }
        }

        private void ReadLoop()
        {
            try
            {
                while (true)
                {
                    var buffer = new byte[ReadBufferSize];
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                    {
                        break;
                    }
                    if (enabled)
                    {
                        DataReceived?.Invoke(this, new EndpointDataEventArgs(buffer, count));
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(string path)
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            return Write(buffer, 0, buffer.Length, timeout, out transferLength);
        }

        /// <summary>
        /// The timeout is ignored in this stub, and the write blocks until the stream takes the
        /// bytes; LibUsbDotNet gives up after timeout milliseconds and reports a timeout error
        /// code.
        /// </summary>
        public ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            try
            {
                stream.Write(buffer, offset, count);
                stream.Flush();
                transferLength = count;
                return ErrorCode.None;
            }
            catch (Exception)
            {
                transferLength = 0;
                return ErrorCode.IoFailure;
            }
        }
    }
}

namespace LibUsbDotNet.LibUsb
{
    public class LibUsbDevice : UsbDevice
    {
        // Claimed interfaces of every open device, by path: a second claim fails.
        private static readonly HashSet<string> claimed = new HashSet<string>();
        private string lastClaimed;

        internal LibUsbDevice(string serial, string path) : base(serial, path) { }

        public bool ClaimInterface(int interfaceID)
        {
            lock (claimed)
            {
                var key = path + "#" + interfaceID;
                if (!claimed.Add(key))
                {
                    return false;
                }
                lastClaimed = key;
                return true;
            }
        }

        public bool ReleaseInterface()
        {
            lock (claimed)
            {
                var released = lastClaimed != null && claimed.Remove(lastClaimed);
                lastClaimed = null;
                return released;
            }
        }
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbDeviceInfo
    {
        internal UsbDeviceInfo(string serial)
        {
            SerialString = serial;
        }

        public string SerialString { get; }
    }

    public class UsbConfigInfo
    {
        public ReadOnlyCollection<UsbInterfaceInfo> InterfaceInfoList { get; } =
            new ReadOnlyCollection<UsbInterfaceInfo>(new[] { new UsbInterfaceInfo() });
    }

    public class UsbInterfaceInfo
    {
        public UsbInterfaceDescriptor Descriptor { get; } = new UsbInterfaceDescriptor();
    }

    public class UsbInterfaceDescriptor
    {
        /// <summary>
        /// This is fixed at 0 in this stub, where LibUsbDotNet reads the interface number from the
        /// device's descriptor.
        /// </summary>
        public byte InterfaceID { get; } = 0;
    }
}

namespace LibUsbDotNet.Main
{
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
    }

    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01,
    }

    public enum ErrorCode
    {
        None = 0,
        IoFailure = -1,
    }

    public class EndpointDataEventArgs : EventArgs
    {
        internal EndpointDataEventArgs(byte[] buffer, int count)
        {
            Buffer = buffer;
            Count = count;
        }

        public byte[] Buffer { get; }

        public int Count { get; }
    }

    public class UsbRegistry
    {
        private readonly string serial;
        private UsbDevice device;

        internal UsbRegistry(string serial, string path)
        {
            this.serial = serial;
            DevicePath = path;
        }

        public UsbDevice Device
        {
            get { return device ?? (device = new LibUsbDevice(serial, DevicePath)); }
        }

        public int Vid { get; } = 0x0483;

        public int Pid { get; } = 0xFFFF;

        public string DevicePath { get; }
    }

    public class UsbRegDeviceList : List<UsbRegistry>
    {
    }
}
