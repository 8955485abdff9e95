/*
 * Stores application settings as appSettings key/value pairs in a configuration file opened with
 * OpenExeConfiguration on a Config.exe path in the config directory. Each getter first creates its
 * key with the default and saves it, so reading a missing setting also writes it. Each setter
 * saves the file at once and refreshes the appSettings section.
 */
using System;
using System.Configuration;
using System.Windows;
using System.IO;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace MinoNia
{
    public class Settings
    {
        public System.Configuration.Configuration config;
        public Settings()
        {
            string path = System.IO.Path.Combine(SemiConstants.ConfigDirectory, "Config.exe");
            Utilities.EnsureFile(path, "");
            // OpenExeConfiguration with a path works on that path plus ".config", so settings live
            // in Config.exe.config.
            config = System.Configuration.ConfigurationManager.OpenExeConfiguration(path);
            // A marker key written the first time the file is set up.
            KeyValueConfigurationElement cfgLoaded = config.AppSettings.Settings["ConfigurationExist"];
            if (cfgLoaded == null)
            {
                CreateKeyIfNotExist("ConfigurationExist", "True");
            }
        }
        private void CreateKeyIfNotExist(String key, String defaultValue)
        {
            if (config.AppSettings.Settings[key] == null)
            {
                config.AppSettings.Settings.Add(key, defaultValue);
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
        private bool GetBooleanSetting(String key, bool defaultVal)
        {
            CreateKeyIfNotExist(key, defaultVal.ToString());
            // The comparison is exact, so any value other than "True", such as a hand-edited
            // "true", reads as false. bool.ToString writes "True" or "False", which matches.
            if (config.AppSettings.Settings[key].Value == "True") return true;
            else return false;
        }
        private void SetBooleanSetting(String key, bool setVal)
        {
            // For a new key this saves once with setVal and again below with the same value.
            CreateKeyIfNotExist(key, setVal.ToString());
            if (setVal) config.AppSettings.Settings[key].Value = "True";
            else config.AppSettings.Settings[key].Value = "False";
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
        private String GetStringSetting(string key, string defaultValue)
        {
            CreateKeyIfNotExist(key, defaultValue);
            return config.AppSettings.Settings[key].Value;
        }
        private void SetStringSetting(string key, string setVal)
        {
            CreateKeyIfNotExist(key, setVal);
            config.AppSettings.Settings[key].Value = setVal;
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// The device ID itself is the key and the default name. An unnamed device therefore shows
        /// its ID, and that ID is stored as its name.
        /// </summary>
        public String GetDeviceNamebyID(String ID)
        {
            return GetStringSetting(ID, ID);
        }
        public void SetDeviceName(String ID, String name)
        {
           SetStringSetting(ID, name);
        }

        public string Language
        {
            get
            {
                // Defaults to "Auto" when no language has been stored.
                return GetStringSetting("Language", "Auto");
            }
            set { SetStringSetting("Language", value); }
        }
       
    }
    
}
