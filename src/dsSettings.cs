using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DSVMWareInventory
{
    /// <summary>
    /// a server to inventory
    /// </summary>
    public class dsServerSettings
    {
        [XmlAttribute] public bool active;
        [XmlAttribute] public string server;
        [XmlAttribute] public string username;
        [XmlAttribute] public string password;
        [XmlAttribute] public string groupname;
        [XmlAttribute] public string description;
    }

    /// <summary>
    /// the settings of the program, read from the settings file beside it
    /// </summary>
    [XmlRoot("Settings")]
    public class dsSettings
    {
        # region Constants

        // specifies the settings file name
        private const string DS_SETTINGS_FILE = "dsSettings.xml";

        #endregion

        #region Properties

        /// <summary>
        /// the servers to inventory
        /// </summary>
        [XmlElement("Server")]
        public List<dsServerSettings> Servers { get; set; }

        /// <summary>
        /// the program's folder
        /// </summary>
        [XmlIgnore]
        public string Directory { get; set; }

        /// <summary>
        /// the program's file
        /// </summary>
        [XmlIgnore]
        public string ExecutablePath { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// loads the settings file beside the program and makes its Data folder
        /// </summary>
        /// <returns>the settings</returns>
        public static dsSettings Load()
        {
            string executablePath = new System.Uri(typeof(dsSettings).Assembly.CodeBase).LocalPath;
            string directory = Path.GetDirectoryName(executablePath);
            dsSettings settings;
            using (StreamReader reader = new StreamReader(Path.Combine(directory, DS_SETTINGS_FILE)))
            {
                settings = (dsSettings)new XmlSerializer(typeof(dsSettings)).Deserialize(reader);
            }
            settings.Directory = directory;
            settings.ExecutablePath = executablePath;
            System.IO.Directory.CreateDirectory(Path.Combine(directory, "Data"));
            return settings;
        }

        #endregion
    }
}
