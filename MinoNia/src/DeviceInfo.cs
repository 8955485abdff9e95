/*
 * Plain holder for a device's version, model, mode and serial values, with helpers for display.
 */
namespace MinoNia {
    public class DeviceInfo {
        public uint BootloaderVersion;
        public uint MainAppVersion;
        public uint HardwareVersion;
        public uint Model;
        public uint Mode;
        public uint ProtocolVersion;
        public uint MinProtocolVersion;
        public uint[] RawSerialNo;
        /// <summary>
        /// Needs at least three RawSerialNo entries; {1,2,3} gives "000000010000000200000003".
        /// </summary>
        public string SerialNoString {
            get {
                return string.Format("{0:X8}{1:X8}{2:X8}", RawSerialNo[0], RawSerialNo[1], RawSerialNo[2]);
            }
        }

        /// <summary>
        /// Keeps the low 24 bits and masks the top byte, e.g. 0xFF010203 gives 0x5A010203.
        /// </summary>
        public uint ToFriendlyVersion(uint v) {
            return v & 0x5AFFFFFF;
        }
    }
}
