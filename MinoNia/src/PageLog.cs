using System;
using System.IO;

namespace MinoNia
{
    /// <summary>
    /// A page's log: each entry is stamped with the time and appended to the page's file under
    /// SemiConstants.PageLogDirectory.
    /// </summary>
    public class PageLog
    {
        public enum LogType
        {
            Information,
            Success,
            Error
        }

        private readonly string path;
        private readonly object fileLock = new object();

        /// <summary>
        /// name is the file name, e.g. "Update-" plus the device name.
        /// </summary>
        public PageLog(string name)
        {
            path = Path.Combine(SemiConstants.PageLogDirectory, name + ".log");
        }

        public void Write(string source, string message, LogType type)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, type, source, message, Environment.NewLine);
            lock (fileLock)
            {
                Utilities.EnsureDirectory(SemiConstants.PageLogDirectory);
                File.AppendAllText(path, line);
            }
        }
    }
}
