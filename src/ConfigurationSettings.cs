/*
 * Reads the plugin's XML settings, a log file path and a watch folder path, with XmlSerializer. On
 * first use it writes a file holding empty values, so later loads find it. GetConfigData returns a
 * ConfigData whether it created or read the file. SaveConfigData overwrites an existing file but
 * returns false without writing when the file is absent.
 */
using System.IO;
using System.Xml.Serialization;

namespace FlatFilePlugin
{
    public class ConfigurationSettings //this class loads a configuration file and is used to return things like the WatchFolderPath
    {
        public string FolderLocation { get; set; }
        private ulong JobID { get; set; }

        public class ConfigData
        {
            public string LogFilePath;
            public string WatchFolderPath;

            /// <summary>
            /// Both paths start as empty strings rather than null, so a newly written file holds
            /// empty elements and readers can test them with string.IsNullOrEmpty.
            /// </summary>
            public ConfigData()
            {
                LogFilePath = "";
                WatchFolderPath = "";
            }
        }

        public static ConfigData GetConfigData(string configFile)
        {
            if (!File.Exists(configFile))
            {
                using (var fs = new FileStream(configFile, FileMode.Create))
                {
                    var xs = new XmlSerializer(typeof(ConfigData));
                    var config = new ConfigData();
                    config.LogFilePath = "";
                    xs.Serialize(fs, config);
                    // On first run the defaults just written are returned directly, so the caller
                    // sees empty paths.
                    return config;
                }
            }
            using (var fs = new FileStream(configFile, FileMode.Open))
            {
                var xs = new XmlSerializer(typeof(ConfigData));
                return (ConfigData)xs.Deserialize(fs);
            }
        }

        private static bool SaveConfigData(string configFile, ConfigData config)
        {
            if (!File.Exists(configFile))
            {
                return false;
            }
            // Truncate empties the existing file before writing, so a shorter document leaves no
            // old bytes behind; it needs the file to exist, which the check above ensures.
            using (var fs = new FileStream(configFile, FileMode.Truncate))
            {
                var xs = new XmlSerializer(typeof(ConfigData));
                xs.Serialize(fs, config);
                return true;
            }
        }

        public ConfigurationSettings()
        {
            JobID = 1;
        }
    }
}
