using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace AtlasPacker
{
    public class ProgramSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts empty on each new instance; GenerateSettingsFile adds the single default preset
        /// when no usable file exists.
        /// </summary>
        private ObservableCollection<AtlasSettings> listOfPresets = new ObservableCollection<AtlasSettings>();
        /// <summary>
        /// Index into listOfPresets; it is not checked when set, so DefaultUserSettings checks the
        /// range itself.
        /// </summary>
        private int defaultPresetIndex;
        /// <summary>
        /// Defaults to true, and a loaded file that lacks this element keeps that value because the
        /// serializer runs the constructor first.
        /// </summary>
        private bool openDestinationFolderWhenBakeFinished = true;
        private string updateInfoUrl = "";

        /// <summary>
        /// Public fields like these are written and read by XmlSerializer along with the public
        /// properties.
        /// </summary>
        public SortMode SortMode = SortMode.BySizeAndName;

        public bool InverseOrder;
        public bool CheckForUpdates;
        public bool UseUniformDistribution;
        public SizeAlignMode SizeAlignMode;
        public bool FreezeOther;

        #region Save / Load
        /// <summary>
        /// Errors from creating the folder or writing the file are shown in a message box and not
        /// rethrown, so callers cannot tell whether the save succeeded.
        /// </summary>
        public static void SaveSettings(ProgramSettings settings, string path)
        {
            try
            {
                var xmlser = new XmlSerializer(typeof(ProgramSettings));

                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // FileMode.Create truncates an existing file, so the new XML fully replaces the
                // old content.
                using (var file = new FileStream(path, FileMode.Create))
                {
                    xmlser.Serialize(file, settings);
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "Settings not saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the in-memory defaults even when saving them failed, so the program can keep
        /// running with defaults.
        /// </summary>
        private static ProgramSettings GenerateSettingsFile(string path)
        {
            var settings = new ProgramSettings();
            settings.listOfPresets.Add(AtlasSettings.DefaultSettings());

            SaveSettings(settings, path);

            return settings;
        }

        public static ProgramSettings LoadSettings(string path)
        {
            // A missing file goes straight to the defaults with no message.
            if (File.Exists(path))
            {
                var xmlser = new XmlSerializer(typeof(ProgramSettings));

                try
                {
                    // Read access only, so a file another program holds open can still be read.
                    using (var file = new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        var settings = (ProgramSettings)xmlser.Deserialize(file);

                        file.Close();

                        return settings;
                    }
                }

                catch (Exception e)
                {
                    // A file that is not valid settings XML is kept as a backup, so its presets
                    // are not lost when the defaults below replace it.
                    if (e is InvalidOperationException)
                    {
                        File.Copy(path, path + ".bak", true);
                        System.Windows.MessageBox.Show(e.Message + " The file was kept as " + path + ".bak.", "Settings not read", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }

            // Reached when the file is missing or cannot be read; it is then overwritten with
            // defaults.
            return GenerateSettingsFile(path);
        }
        #endregion

        #region Interface
        public event PropertyChangedEventHandler PropertyChanged;
        public ObservableCollection<AtlasSettings> ListOfPresets { get => listOfPresets; set => listOfPresets = value; }
        public int DefaultPresetIndex { get => defaultPresetIndex; set => defaultPresetIndex = value; }
        public bool OpenDestinationFolderWhenBakeFinished { get => openDestinationFolderWhenBakeFinished; set => openDestinationFolderWhenBakeFinished = value; }
        /// <summary>
        /// The address or file path of the UpdateInfo XML that the about and donate screens show.
        /// </summary>
        public string UpdateInfoUrl { get => updateInfoUrl; set => updateInfoUrl = value; }
        /// <summary>
        /// Derived from the list and the index, so it is left out of the XML to avoid storing the
        /// preset twice.
        /// </summary>
        [XmlIgnore]
        public AtlasSettings DefaultUserSettings
        {
            get
            {
                // With three presets, index 3 or -1 fails this test and a fresh default preset is
                // returned instead of throwing.
                if (listOfPresets != null && listOfPresets.Count > defaultPresetIndex && DefaultPresetIndex >= 0)
                {
                    return listOfPresets[DefaultPresetIndex];
                }
                return AtlasSettings.DefaultSettings();
            }
        }
        #endregion
        /// <summary>
        /// Raises PropertyChanged with the given property name for any listeners.
        /// </summary>
        private void NotifyPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
