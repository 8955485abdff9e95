/*
 * Waits asynchronously for a device to drop off and come back. In LibUSB mode it polls by serial
 * number, first until the device disappears and then until it reappears, and stores the new handle
 * in dev.Device. In serial mode it waits for the port object to close, then retries opening it
 * until that succeeds. The reappearance waits have no upper bound, and other driver modes return
 * immediately.
 */
using System;
using System.Threading.Tasks;

namespace TorvevanLib
{
    public class TorvevanDeviceReconnectHelper
    {
        public static async Task ReconnectionWaiter(TorvevanDeviceScanHelper.TorvevanDevice dev)
        {
            if (dev.Driver_Mode == TorvevanProtocol.DriverMode.LibUSB)
            {
                string deviceSerialNo = dev.SerialNo;

                /* When send CLI command with BootROM/BROM mode */
                int timeout = 30;
                do
                {
                    await Task.Delay(100);
                } while ((dev.Device = TorvevanProtocol.GetDeviceBySerialNo(deviceSerialNo)) != null && timeout-- != 0);
                do
                {
                    await Task.Delay(100);
                } while ((dev.Device = TorvevanProtocol.GetDeviceBySerialNo(deviceSerialNo)) == null);
            }
            else if (dev.Driver_Mode == TorvevanProtocol.DriverMode.SerialPort)
            {
                do
                {
                    // Polls the same SerialPort object every 200 ms until it reports closed.
                    await Task.Delay(200);
                } while (((System.IO.Ports.SerialPort)dev.Device).IsOpen);
                
                await Task.Delay(500); // Workaround for Proto driver

                while (true)
                {
                    await Task.Delay(500);

                    // Opening and closing immediately probes whether the port can be opened again.
                    // Failures are swallowed, giving about 2.3 s between attempts (1800 ms plus
                    // 500 ms).
                    try
                    {
                        ((System.IO.Ports.SerialPort)dev.Device).Open();
                        ((System.IO.Ports.SerialPort)dev.Device).Close();
                        break;
                    }
                    catch (Exception)
                    {

                    }
                    await Task.Delay(1800); // More delay for open port
                }
            }
        }
    }
}
