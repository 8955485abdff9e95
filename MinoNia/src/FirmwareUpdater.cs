/*
 * Keeps one device model's local firmware package in step with a remote update server, and fetches
 * that firmware's change logs. The constructor maps the model code to remote and local folders,
 * builds every path, and reads the installed version from the extracted package's contents.xml.
 * Run downloads the shared descriptor and reads this model's newest version from it. If that
 * version is higher than the local one, Run downloads the zip and extracts it, then downloads both
 * language-specific change logs. UpdaterStat stays Processing until Run ends, then becomes OK, or
 * Failed on any error.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using MinoNia;
using System.IO.Compression;
namespace MinoNia
{
    public class FirmwareUpdater
    {

        public UInt32 NewestVersion;       // 最新发布的固件
        public UInt32 OldestOperableVersion; // 能直接运行的最老的固件
        public UInt32 LocalFirmwareVersion;
        /// <summary>
        /// The remote URL uses this path as it is, but the local copy appends "-" and the model
        /// code, so each model keeps its own descriptor file.
        /// </summary>
        static string ContentsXmlRelativePath = "/contents.xml";

        String ContentsXmlPath;
        String LatestChangeLogPath;
        String FullChangeLogPath;

        String Local_ContentXmlPath;
        String Local_DownloadPath;
        String Local_DownloadZipPath;
        
        /// <summary>
        /// Run deletes this folder and replaces it completely whenever a newer package is
        /// extracted.
        /// </summary>
        public String Local_ExtractPath;
        /// <summary>
        /// The newest firmware's latest and full change logs, which Run downloads for the update
        /// window.
        /// </summary>
        public String LatestChangeLog, FullChangeLog;

        String LatestChangeLogRelativePath;
        String FullChangeLogRelativePath;
        String RootRelativePath;

        String LanguageSuffix;

       
        public MainWindow mainwindow;

        UInt32 ModelCode;
        String XmlModelNodeName;



        /// <summary>
        /// Reads the FWVersion element from a package contents file whose root is
        /// FirmwarePackageContents. Any failure, such as a missing file, a missing node or
        /// non-numeric text, gives 0, so a device with no package compares as older than any
        /// published version above 0.
        /// </summary>
        UInt32 ParseFirmwareVersion(String path)
        {
            try{
                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.Load(path);
                XmlNode topNode = xmlDoc.SelectSingleNode("FirmwarePackageContents");
                // "//FWVersion" is an absolute XPath, so it searches the whole document, not just
                // under topNode. topNode must still exist, or the call throws and the method
                // returns 0.
                XmlNode versionNode = topNode.SelectSingleNode("//FWVersion");
                return UInt32.Parse(versionNode.InnerText);
            }
            catch(Exception)
            {
                return 0;
            }

        }
        public enum UpdaterStatus
        {
            Processing,
            OK,
            Failed
        }
        /// <summary>
        /// Run is the only code shown here that changes this; AboutWindow displays it as text.
        /// </summary>
        public UpdaterStatus UpdaterStat = UpdaterStatus.Processing;
        public FirmwareUpdater(MainWindow mw, UInt32 modelCode)
        {
            String TorvevanDataDirPath = "";
            String DownloadDirPath = "";
            // Only the two known model codes are accepted. Any other code throws before any path
            // is built.
            switch (modelCode)
            {
                case SemiConstants.ModelCode_TorvevanHardware:
                    TorvevanDataDirPath = "/Torvevan";
                    DownloadDirPath = "/torvevan";
                    XmlModelNodeName = "Torvevan";
                    break;
                case SemiConstants.ModelCode_YK003CHardware:
                    TorvevanDataDirPath = "/YK003C";
                    DownloadDirPath = "/YK003C";
                    XmlModelNodeName = "YK003C";
                    break;

                default:
                    throw new Exception();

            }
            ModelCode = modelCode;
            LatestChangeLogRelativePath = DownloadDirPath + "/firmware/latestchange-";
            FullChangeLogRelativePath = DownloadDirPath + "/firmware/changelog-";
            RootRelativePath = DownloadDirPath + "/firmware";
            Local_ContentXmlPath = SemiConstants.AppDataDirectory + TorvevanDataDirPath + "/fw/contents.xml";
            Local_DownloadPath = SemiConstants.DownloadDirectory + DownloadDirPath+"/firmware";
            Local_ExtractPath = SemiConstants.AppDataDirectory + TorvevanDataDirPath + "/fw";

            // For example, a model code of 5 gives a local descriptor named "contents.xml-5" under
            // the download directory.
            ContentsXmlPath = SemiConstants.DownloadDirectory + ContentsXmlRelativePath+"-"+ModelCode;
            mainwindow = mw;
            // The change-log file names end in the lowercased current language, so a language of
            // "EN" gives ".../latestchange-en.txt".
            LanguageSuffix = mainwindow.CurrentLanguage.ToLower();
            LatestChangeLogRelativePath = LatestChangeLogRelativePath + LanguageSuffix + ".txt";
            FullChangeLogRelativePath = FullChangeLogRelativePath + LanguageSuffix + ".txt";
            LatestChangeLogPath = SemiConstants.DownloadDirectory + LatestChangeLogRelativePath;
            FullChangeLogPath = SemiConstants.DownloadDirectory + FullChangeLogRelativePath;


            // Read at construction, so the installed version is known before Run is ever called.
            LocalFirmwareVersion = ParseFirmwareVersion(Local_ContentXmlPath);
        }
        
        enum Model
        {
            Torvevan = 0,
            YK003C = 1
        }
        /// <summary>
        /// Reads NewestVersion and OldestOperableVersion under
        /// /DownloadContents/&lt;model&gt;/Firmware from the downloaded descriptor. A missing node
        /// or text that won't parse throws, shows the exception text in a message box and returns
        /// false, which Run turns into Failed.
        /// </summary>
        private bool ExtractInformation()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(ContentsXmlPath);
                XmlNode firmwareNewestVersion = xmlDoc.SelectSingleNode("/DownloadContents/"+ XmlModelNodeName + "/Firmware/NewestVersion");
                XmlNode firmwareOldestVersion = xmlDoc.SelectSingleNode("/DownloadContents/"+ XmlModelNodeName + "/Firmware/OldestOperableVersion");

                NewestVersion = UInt32.Parse(firmwareNewestVersion.InnerText);
                OldestOperableVersion = UInt32.Parse(firmwareOldestVersion.InnerText);

                return true;
            }
            catch (Exception e)
            {

                System.Windows.MessageBox.Show(e.ToString());
                return false;
            }

        }
        /// <summary>
        /// The remote descriptor sits at the update root and is shared by all models, but it is
        /// saved to this updater's per-model path.
        /// </summary>
        public async Task<bool> DownloadContentsDesc()
        {
            String DownloadPath = MinoNia.Resources.CustomText.RemoteUpdateRoot + ContentsXmlRelativePath;
            return await Utilities.HttpDownload(DownloadPath, this.ContentsXmlPath);

            
        }

        /// <summary>
        /// The URL is built from NewestVersion, so ExtractInformation must run first. For example,
        /// version 123 for Torvevan fetches &lt;root&gt;/torvevan/firmware/123.zip and saves it as
        /// tmp-Torvevan.zip in the local download folder.
        /// </summary>
        public async Task<bool> DownloadFirmwarePackage()
        {
            String DownloadPath = MinoNia.Resources.CustomText.RemoteUpdateRoot + RootRelativePath;
            DownloadPath = DownloadPath + "/" + NewestVersion.ToString() + ".zip";
            Local_DownloadZipPath = Local_DownloadPath + "/tmp-"+XmlModelNodeName+".zip";
            return await Utilities.HttpDownload(DownloadPath, this.Local_DownloadZipPath);
        }

        /// <summary>
        /// The check is strictly greater than, so an equal version skips the download.
        /// OldestOperableVersion is not used here.
        /// </summary>
        public bool FirmwarePackageNeedUpdate()
        {

            if (NewestVersion > LocalFirmwareVersion) return true;
            else return false;
        }

        public async Task Run()
        {
            try
            {
                if (!await DownloadContentsDesc()) throw new Exception();
                if (!ExtractInformation()) throw new Exception();
                if (FirmwarePackageNeedUpdate())
                {

                    if (await DownloadFirmwarePackage())
                    {
                        // ZipFile.ExtractToDirectory throws if a target file already exists, so
                        // the old package is removed first.
                        if (Directory.Exists(this.Local_ExtractPath))
                        {

                            Directory.Delete(this.Local_ExtractPath, true);
                        }
                        ZipFile.ExtractToDirectory(this.Local_DownloadZipPath, this.Local_ExtractPath);
                       

                        // Re-read so that LocalFirmwareVersion reflects the package just
                        // extracted.
                        LocalFirmwareVersion = ParseFirmwareVersion(Local_ContentXmlPath);
                    }
                    else
                    {

                        throw new Exception();
                    }
                }

                // Both change logs are downloaded on every run that gets this far, whether or not
                // a package was updated.
                if (!await Utilities.HttpDownload(MinoNia.Resources.CustomText.RemoteUpdateRoot + LatestChangeLogRelativePath, LatestChangeLogPath)) throw new Exception();
                LatestChangeLog = File.ReadAllText(LatestChangeLogPath);
                if (!await Utilities.HttpDownload(MinoNia.Resources.CustomText.RemoteUpdateRoot + FullChangeLogRelativePath, FullChangeLogPath)) throw new Exception();
                FullChangeLog = File.ReadAllText(FullChangeLogPath);

                UpdaterStat = UpdaterStatus.OK;

            }

            catch (Exception)
            {

                // Every exception, including those thrown above for failed downloads, ends here,
                // so callers learn of a failure only through UpdaterStat.
                UpdaterStat = UpdaterStatus.Failed;
            }
        }
    }
}
