using System;
using System.Management;

namespace MinoNia {
    public class DriverHelper {
        public static bool IsInstalled(string name)
        {
            // Lists every signed Plug and Play driver known to WMI and writes all of its
            // properties to the console.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_PnPSignedDriver");
            foreach (ManagementObject obj in searcher.Get())
            {
                foreach (PropertyData data in obj.Properties)
                {
                    Console.WriteLine("{0} : {1}", data.Name, data.Value);
                }
                Console.WriteLine("\nPress any key to view info for next driver");
                // Blocks once per driver until a key is pressed on the console.
                Console.ReadKey();
                Console.WriteLine();
            }
            return true;
        }
    }
}
