using System;
using System.Management;

namespace MinoNia {
    public class DriverHelper {
        public static bool IsInstalled(string name)
        {
            // Looks through every signed Plug and Play driver known to WMI for one whose device
            // name is name.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM  Win32_PnPSignedDriver"))
            using (ManagementObjectCollection drivers = searcher.Get())
            foreach (ManagementObject obj in drivers)
            {
                using (obj)
                {
                    if (name.Equals(obj["DeviceName"])) return true;
                }
            }
            return false;
        }
    }
}
