using System;
using System.IO;

namespace MinoNia
{
    /// <summary>
    /// Folders, server roots, version and model codes shared by the whole program.
    /// </summary>
    public static class SemiConstants
    {
        /// <summary>
        /// The user's data folder of this program; the others below sit in it, except the default
        /// layouts, which ship beside the program.
        /// </summary>
        public static readonly string AppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MinoNia");
        public static readonly string ConfigDirectory = Path.Combine(AppDataDirectory, "Config");
        /// <summary>
        /// Per-page parameters, which the Options window can delete.
        /// </summary>
        public static readonly string ConfigVolatileDirectory = Path.Combine(ConfigDirectory, "Volatile");
        public static readonly string DownloadDirectory = Path.Combine(AppDataDirectory, "Download");
        public static readonly string LayoutDirectory = Path.Combine(AppDataDirectory, "Layout");
        public static readonly string DefaultLayoutDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Layout");
        public static readonly string RecordDirectory = Path.Combine(AppDataDirectory, "Record");
        public static readonly string LuaProgrammeDirectory = Path.Combine(AppDataDirectory, "Lua");
        public static readonly string PageLogDirectory = Path.Combine(AppDataDirectory, "PageLog");

        /// <summary>
        /// Root of the web API, ending in "/". A setting that points at this machine; a deployment
        /// sets its own server here.
        /// </summary>
        public static readonly string RemoteAPIRoot = "http://localhost:8080/";

        /// <summary>
        /// This program's release number without the 0xA5 marker: 10000 is V1.00.00.
        /// </summary>
        public const uint SoftwareVersion = 10000;

        /// <summary>
        /// Values of the MODEL register.
        /// </summary>
        public const uint ModelCode_TorvevanHardware = 0xA5000000;
        public const uint ModelCode_YK003CHardware = 0xA5000001;

        /// <summary>
        /// 把4byte打包的软件版本号转换为字符串
        /// </summary>
        /// <param name="version">待转换的版本号</param>
        /// <returns>由版本号本身定义的版本信息字符串。如果格式错误，返回“N/A”</returns>
        public static string VersionToString(uint version)
        {
            // Both A5 marker bits must be set in the top byte, otherwise the value is not a packed
            // version.
            if ((version & 0xA500_0000) != 0xA500_0000) return "N/A";
            // Clearing the marker leaves the release number: 0xA500_0000|10203 gives 10203,
            // printed as "V1.02.03".
            uint releaseInfo = version & 0x5AFF_FFFF;
            return string.Format("V{0}.{1:00}.{2:00}", releaseInfo / 10000, releaseInfo / 100 % 100, releaseInfo % 100);
        }
    }
}
