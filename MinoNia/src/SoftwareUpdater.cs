/*
 * Checks a remote server for a newer version of this program and, if there is one, shows an update
 * window. Run drives the steps in order: download contents.xml, read the newest and oldest
 * operable versions from it, compare the newest with SemiConstants.SoftwareVersion, then download
 * the latest and full change logs for the current UI language and open UpdateSoftwareWindow with
 * them. The constructor builds every language-specific remote and local path, so the download
 * methods depend on it having run. UpdaterStat starts as Processing and ends as OK or Failed, and
 * it is the only record of the outcome.
 */
using System;
using System.IO;
using System.Xml;
using System.Threading.Tasks;
using System.Windows;

namespace MinoNia
{
    public class SoftwareUpdater
    {
        enum Model
        {
            Torvevan,
            YK003C
        }

        /// <summary>
        /// 本软件的最新可用版本
        /// </summary>
        public uint SoftwareNewestVersion = 0;
        /// <summary>
        /// 本软件的最旧可以升级至新版本的版本
        /// </summary>
        public uint SoftwareOldestOperableVersion = 0;
        /// <summary>
        /// 本软件最新修改日志相对于远端根目录的路径
        /// </summary>
        private string SoftwareLatestChangeLogRelativePath = "/torvevan/software/latestchange-";
        /// <summary>
        /// The constructor completes this prefix into "changelog-&lt;language&gt;.txt", as it does
        /// for the latest-change path.
        /// </summary>
        private string SoftwareFullChangeLogRelativePath = "/torvevan/software/changelog-";
        /// <summary>
        /// 本软件下载内容相对于远端根目录的路径
        /// </summary>
        public string SoftwareRootRelativePath = "/torvevan/software";
        /// <summary>
        /// 包描述文件(相对）路径
        /// </summary>
        private static string ContentsXmlRelativePath = "/contents.xml";
        /// <summary>
        /// 本地包描述文件路径
        /// </summary>
        private string ContentsXmlPath;
        /// <summary>
        /// Local copies sit under DownloadDirectory at the same relative path they have on the
        /// server.
        /// </summary>
        private string SoftwareLatestChangeLogPath;
        private string SoftwareFullChangeLogPath;
        /// <summary>
        /// The main window's CurrentLanguage in lower case. For example, "EN" gives "en", so the
        /// latest log file becomes "latestchange-en.txt".
        /// </summary>
        private string LanguageSuffix;

        /// <summary>
        /// 更新模块的状态
        /// </summary>
        public enum UpdaterStatus
        {
            Processing, OK, Failed
        }
        /// <summary>
        /// Run is async void, so callers cannot await it; they can only read this field, which
        /// stays Processing until Run ends.
        /// </summary>
        public UpdaterStatus UpdaterStat = UpdaterStatus.Processing;

        public MainWindow mainwindow;

        public SoftwareUpdater(MainWindow mw)
        {
            ContentsXmlPath = SemiConstants.DownloadDirectory + ContentsXmlRelativePath;
            mainwindow = mw;
            LanguageSuffix = mainwindow.CurrentLanguage.ToLower();
            // The += runs once per instance, on top of the field initializer. The same relative
            // path is then used both for the URL and for the local file.
            SoftwareLatestChangeLogRelativePath += LanguageSuffix + ".txt";
            SoftwareFullChangeLogRelativePath += LanguageSuffix + ".txt";
            SoftwareLatestChangeLogPath = SemiConstants.DownloadDirectory + SoftwareLatestChangeLogRelativePath;
            SoftwareFullChangeLogPath = SemiConstants.DownloadDirectory + SoftwareFullChangeLogRelativePath;
        }

        /// <summary>
        /// 从固件包描述文件中读取固件版本号
        /// </summary>
        /// <returns>失败时为0</returns>
        private uint ParseFirmwareVersion(string path)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // A null resolver stops XmlDocument from fetching external DTDs or entities while
                // loading.
                xDoc.XmlResolver = null;
                xDoc.Load(path);
                XmlNode topNode = xDoc.SelectSingleNode("FirmwarePackageContents");
                // "//FWVersion" searches from the document root, not from topNode. A null topNode
                // throws NullReferenceException, and the catch turns that into 0.
                XmlNode versionNode = topNode.SelectSingleNode("//FWVersion");
                return uint.Parse(versionNode.InnerText);
            }
            catch (Exception)
            {
                // Zero marks failure, so a real version of 0 cannot be told apart from an
                // unreadable file.
                return 0;
            }
        }

        /// <summary>
        /// 从包描述文件中提取关键的信息。该文件必须已经被下载。
        /// </summary>
        /// <returns>成功为真</returns>
        private bool ExtractInformation()
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.XmlResolver = null;
                xDoc.Load(ContentsXmlPath);
                XmlNode softwareVersionNode = xDoc.SelectSingleNode("/DownloadContents/Torvevan/Software/NewestVersion");
                XmlNode softwareOldestVersionNode = xDoc.SelectSingleNode("/DownloadContents/Torvevan/Software/OldestOperableVersion");
                // A missing node gives null and throws, and text that is not a valid uint makes
                // uint.Parse throw. Both cases return false. If only the second parse fails,
                // SoftwareNewestVersion has already been updated.
                SoftwareNewestVersion = uint.Parse(softwareVersionNode.InnerText);
                SoftwareOldestOperableVersion = uint.Parse(softwareOldestVersionNode.InnerText);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 从服务器下载包描述文件
        /// </summary>
        /// <returns>成功为真</returns>
        public async Task<bool> DownloadContentsDesc()
        {
            string url = Resources.CustomText.RemoteUpdateRoot + ContentsXmlRelativePath;
            // HttpDownload deletes any existing local copy first, so a failed download leaves no
            // stale contents.xml behind.
            return await Utilities.HttpDownload(url, ContentsXmlPath);
        }
        /// <summary>
        /// 从服务器下载软件的最新修改日志
        /// </summary>
        /// <returns></returns>
        public async Task<bool> DownloadSoftwareLatestChange()
        {
            string url = Resources.CustomText.RemoteUpdateRoot + SoftwareLatestChangeLogRelativePath;
            return await Utilities.HttpDownload(url, SoftwareLatestChangeLogPath);
        }
        /// <summary>
        /// 从服务器下载软件的完整修改日志
        /// </summary>
        /// <returns></returns>
        public async Task<bool> DownloadSoftwareFullChange()
        {
            string url = Resources.CustomText.RemoteUpdateRoot + SoftwareFullChangeLogRelativePath;
            return await Utilities.HttpDownload(url, SoftwareFullChangeLogPath);
        }

        /// <summary>
        /// 把4byte打包的软件版本号转换为字符串
        /// </summary>
        /// <param name="version">待转换的版本号</param>
        /// <returns>由版本号本身定义的版本信息字符串。如果格式错误，返回“N/A”</returns>
        public string VersionToString(uint version)
        {
            return SemiConstants.VersionToString(version);
        }

        /// <summary>
        /// 检查更新的过程
        /// </summary>
        public async void Run()
        {
            try
            {
                // A false result from any step is turned into a bare exception. Its only purpose
                // is to reach the catch, which records Failed, so no window is shown.
                if (!await DownloadContentsDesc()) throw new Exception();
                if (!ExtractInformation()) throw new Exception();
                // The test is strictly greater: an equal version counts as current, and the logs
                // are not downloaded.
                if (SoftwareNewestVersion > SemiConstants.SoftwareVersion)
                {
                    if (!await DownloadSoftwareLatestChange()) throw new Exception();
                    // Each log is read only after its own download has finished and moved the file
                    // into place.
                    FileStream fs = new FileStream(SoftwareLatestChangeLogPath, FileMode.Open);
                    string log = new StreamReader(fs).ReadToEnd();
                    fs.Close();
                    if (!await DownloadSoftwareFullChange()) throw new Exception();
                    fs = new FileStream(SoftwareFullChangeLogPath, FileMode.Open);
                    string fullLog = new StreamReader(fs).ReadToEnd();
                    fs.Close();
                    // Both versions are ORed with 0xA500_0000 before being formatted. The window
                    // receives display strings, while its too-old check reads the raw numbers from
                    // this updater.
                    UpdateSoftwareWindow usw = new UpdateSoftwareWindow(this, VersionToString(SemiConstants.SoftwareVersion | 0xA500_0000), VersionToString(SoftwareNewestVersion | 0xA500_0000), log, fullLog);
                    usw.Owner = mainwindow;
                    // Manual placement positions the window from its own Left and Top values
                    // rather than centring it on the owner.
                    usw.WindowStartupLocation = WindowStartupLocation.Manual;
                    usw.Show();
                }
                // Set to OK once the check completes, whether or not an update was offered.
                UpdaterStat = UpdaterStatus.OK;
            }
            catch (Exception)
            {
                UpdaterStat = UpdaterStatus.Failed;
            }
        }
    }
}
