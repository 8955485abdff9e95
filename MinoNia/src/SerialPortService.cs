using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

/// <summary>
/// Watches the serial ports by comparing SerialPort.GetPortNames() every half second, and raises
/// PortsChanged with the new list when a port arrives or goes.
/// </summary>
public static class SerialPortService {
    private static String[] _serialPorts = SerialPort.GetPortNames();
    private static readonly Timer _timer = new Timer(CheckPorts, null, 500, 500);

    public static event EventHandler<PortsChangedArgs> PortsChanged;

    private static void CheckPorts(object state) {
        String[] ports = SerialPort.GetPortNames();
        String[] previous = _serialPorts;
        _serialPorts = ports;
        if (ports.Except(previous).Any()) {
            PortsChanged?.Invoke(null, new PortsChangedArgs(EventType.Insertion, ports));
        }
        if (previous.Except(ports).Any()) {
            PortsChanged?.Invoke(null, new PortsChangedArgs(EventType.Removal, ports));
        }
    }
}
