// Runs the device stand-in (SimulatedMeter) on a pty path until that path closes:
// DeviceSim <pty path>. It logs each request it answers; start-usertcputils.sh uses it.
using System;

namespace DeviceSim
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: DeviceSim <pty path>");
                return 1;
            }
            using (var meter = new SimulatedMeter(args[0], Console.Out))
            {
                Console.WriteLine("Simulated meter ready on " + args[0]);
                meter.Finished.Wait();
            }
            return 0;
        }
    }
}
