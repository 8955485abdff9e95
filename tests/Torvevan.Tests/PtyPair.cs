using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using DeviceSim;
using TorvevanLib;
using Xunit;

namespace Torvevan.Tests
{
    /// <summary>
    /// Test helper: a socat pty pair with the simulated meter on its "device" end; hosts open the
    /// "host" end. A host's protocol cannot be closed here (Thread.Abort), so Dispose closes the
    /// serial port it was given, which ends its receive loop; socat runs under a shell that ends it
    /// once this process exits and so closes the shell's input.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private static readonly List<Process> Shells = new List<Process>();
        public readonly string Host, Device;
        private readonly string folder;
        public readonly SimulatedMeter Meter;

        public PtyPair()
        {
            folder = Directory.CreateTempSubdirectory("torvevan").FullName;
            Host = folder + "/host";
            Device = folder + "/device";
            var start = new ProcessStartInfo("sh") { RedirectStandardInput = true };
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add($"socat pty,raw,echo=0,link={Host} pty,raw,echo=0,link={Device} & read x; kill $!");
            lock (Shells)
            {
                Shells.Add(Process.Start(start));
            }
            for (var watch = Stopwatch.StartNew(); !File.Exists(Host) || !File.Exists(Device); Thread.Sleep(5))
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "socat made no pty pair");
            }
            Meter = new SimulatedMeter(Device);
        }

        private readonly List<SerialPort> ports = new List<SerialPort>();

        public TorvevanProtocol Open()
        {
            ports.Add(new SerialPort(Host));
            return new TorvevanProtocol(ports[ports.Count - 1]);
        }

        public void Dispose()
        {
            Meter.Dispose();
            // Lets the hosts take what the meter sent last, so no read is under way at the close.
            Thread.Sleep(50);
            ports.ForEach(port => port.Close());
            Directory.Delete(folder, true);
        }
    }
}
