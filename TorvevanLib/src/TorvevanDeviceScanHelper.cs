/*
 * Finds devices with VID 0483 and PID FFFF, FFFE or 374B, both as LibUSB devices and as serial
 * ports. Each result is a TorvevanDevice with a driver mode, an in-use flag and a Device object.
 * In-use is probed by claiming the first USB interface or by an exclusive CreateFile on the COM
 * port. Serial ports are enumerated through WMI Win32_SerialPort, and GetAllValidDevices lists
 * serial results before LibUSB ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Management;
using LibUsbDotNet.LibUsb;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorvevanLib
{
    public class TorvevanDeviceScanHelper
    {
        /// <summary>
        /// Device is a LibUsbDevice in LibUSB mode or an unopened SerialPort in serial mode, so
        /// callers cast it according to Driver_Mode. Name is the USB device path or the COM port
        /// name.
        /// </summary>
        public class TorvevanDevice
        {
            public string Name;
            
            public string VID;
            public string PID;
            public string SerialNo;

            public bool InUse;
            public TorvevanProtocol.DriverMode Driver_Mode;
            public object Device;
        }

        /// <summary>
        /// Both patterns search within a PNPDeviceID and are applied with IgnoreCase.
        /// </summary>
        const string vidPattern = "VID_([0-9A-F]{4})";
        const string pidPattern = "PID_([0-9A-F]{4})";

        /*  Fix .net core generate error:
         *
         *  The specified module could not be found. \\\\.\\COM6
         * when call CreateFile
         */
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName,
            int dwDesiredAccess,
            int dwShareMode,
            IntPtr securityAttrs,
            int dwCreationDisposition,
            int dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// Devices without a serial string are skipped. VID and PID are formatted as four uppercase
        /// hex digits so the string comparisons below match.
        /// </summary>
        private static List<TorvevanDevice> GetValidDevices_LibUSB()
        {
            var result = new List<TorvevanDevice>();
            UsbRegDeviceList deviceList = UsbDevice.AllLibUsbDevices;
            for (int i = 0; i < deviceList.Count;i++)
            {
                if (deviceList[i].Device.Info.SerialString != null)
                {
                    var itemTmp = new TorvevanDevice()
                    {
                        PID = deviceList[i].Pid.ToString("X4"),
                        VID = deviceList[i].Vid.ToString("X4"),
                        Name = deviceList[i].DevicePath,
                        SerialNo = deviceList[i].Device.Info.SerialString,
                        Device = (LibUsbDevice)deviceList[i].Device
                    };

                    if (itemTmp.VID.Equals("0483"))
                    {
                        if (itemTmp.PID.Equals("FFFF") || itemTmp.PID.Equals("FFFE") || itemTmp.PID.Equals("374B"))
                        {
                            var usbDevice = (LibUsbDevice)itemTmp.Device;

                            // Claims the first interface of the first configuration. Success means
                            // no other owner holds it, so it is released at once. Failure marks
                            // the device as in use.
                            if (usbDevice.ClaimInterface(usbDevice.Configs[0].InterfaceInfoList[0].Descriptor.InterfaceID))
                            {
                                usbDevice.ReleaseInterface();
                                itemTmp.InUse = false;
                            }
                            else
                            {
                                itemTmp.InUse = true;
                            }

                            itemTmp.Driver_Mode = TorvevanProtocol.DriverMode.LibUSB;
                            result.Add(itemTmp);
                        }
                    }
                }
            }
            return result;
        }

        public static List<TorvevanDevice> GetAllSerialPort()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
            {
                return searcher.Get()
                  .Cast<ManagementObject>()
                  .ToList()
                  .Select(p =>
                  {

                      var item = new TorvevanDevice()
                      {
                          Name = p.GetPropertyValue("DeviceID").ToString(),
                          VID = p.GetPropertyValue("PNPDeviceID").ToString(),
                      };
                      string[] splitstr = item.VID.Split('\\');
                      item.SerialNo = splitstr[splitstr.Length - 1];

                      var vid_m = Regex.Match(item.VID, vidPattern, RegexOptions.IgnoreCase);
                      var pid_m = Regex.Match(item.VID, pidPattern, RegexOptions.IgnoreCase);

                      if (vid_m.Success)
                      {
                          item.VID = vid_m.Groups[1].Value;
                      }
                      if (pid_m.Success)
                      {
                          item.PID = pid_m.Groups[1].Value;
                      }
                      return item;
                  }).ToList();
            }
        }

        public static List<TorvevanDevice> GetValidDevices_SerialPort()
        {
            var portlist = SerialPort.GetPortNames();

            List<TorvevanDevice> res = new List<TorvevanDevice>();

            foreach (var item in GetAllSerialPort())
            {
                if (item.VID.Equals("0483"))
                {
                    if (item.PID.Equals("FFFF") || item.PID.Equals("FFFE") || item.PID.Equals("374B"))
                    {
                        // Keeps only ports whose serial ends in '0' and which
                        // SerialPort.GetPortNames also lists.
                        if (item.SerialNo.ElementAt(item.SerialNo.Length - 1) == '0' && portlist.Contains(item.Name))
                        {
                            SerialPort sp = new SerialPort();
                            sp.PortName = item.Name;

                            // Requests read/write access with share mode 0 (exclusive) and
                            // disposition 3, OPEN_EXISTING. The open fails with an invalid handle
                            // if another process holds the port.
                            int MY_GENERIC_READ = unchecked((int)0x80000000);
                            int MY_GENERIC_WRITE = unchecked((int)0x40000000);
                            int MY_FILE_FLAG_OVERLAPPED = 0x40000000;
                            var handle = CreateFile(@"\\.\" + item.Name,
                                                    MY_GENERIC_WRITE | MY_GENERIC_READ,
                                                    0,
                                                    IntPtr.Zero,
                                                    3,
                                                    MY_FILE_FLAG_OVERLAPPED,
                                                    IntPtr.Zero);


                            // Closed immediately; only IsInvalid is read afterwards to set InUse.
                            handle.Close();
                            
                            item.Driver_Mode = TorvevanProtocol.DriverMode.SerialPort;
                            item.InUse = handle.IsInvalid;
                            // Only the port name is set; other settings keep SerialPort defaults
                            // and the port is not opened.
                            item.Device = sp;
                            res.Add(item);
                        }
                    }
                }
            }

            return res;
        }

        public static List<TorvevanDevice> GetAllValidDevices()
        {
            var result = new List<TorvevanDevice>();
            // Serial-port devices come first in the combined list, followed by LibUSB devices.
            result.AddRange(GetValidDevices_SerialPort());
            result.AddRange(GetValidDevices_LibUSB());
            return result;
        }
    }
}
