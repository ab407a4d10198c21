using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace AtlasPacker
{
    /// <summary>
    /// Program-wide state: the settings, the current project, the update info, and the file
    /// dialogs that save and load projects.
    /// </summary>
    public static class AtlasPackerApp
    {
        private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AtlasPacker", "settings.xml");
        private static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "AtlasPacker");
        private static readonly string[] SupportedImages = { ".png", ".bmp", ".jpg", ".jpeg", ".tga", ".tiff" };
        private const string ProjectFilter = "Atlas project (*.xml)|*.xml";
        private static UpdateInfo updateInfo;

        public static ProgramSettings Settings { get; } = ProgramSettings.LoadSettings(SettingsPath);

        /// <summary>
        /// Progress reports of repacks, set by the main window.
        /// </summary>
        public static Action<string, float> Callback;

        public static AtlasUnit.Atlas.Project project { get => AtlasUnit.Atlas.Project.CurrentProject; }

        public static bool HasUpdateInfo { get => updateInfo.isValid; }

        public static UpdateInfo UpdateInfo { get => updateInfo; }

        public static void SaveSettings()
        {
            ProgramSettings.SaveSettings(Settings, SettingsPath);
        }

        public static bool IsSupportedImage(string path)
        {
            return Array.IndexOf(SupportedImages, Path.GetExtension(path).ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// Asks for a file when saveAs is set or the project was never saved; cancelling saves
        /// nothing.
        /// </summary>
        public static void SaveProject(bool saveAs = false)
        {
            string path = project.ProjectPath;
            if (saveAs || string.IsNullOrEmpty(path))
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = ProjectFilter };
                if (dialog.ShowDialog() != true)
                    return;
                path = dialog.FileName;
            }
            AtlasUnit.Atlas.Project.SaveProject(path);
        }

        /// <summary>
        /// Cancelling the dialog leaves the current project as it is.
        /// </summary>
        public static void LoadProject()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = ProjectFilter };
            if (dialog.ShowDialog() == true)
            {
                AtlasUnit.Atlas.Project.LoadProject(dialog.FileName);
            }
        }

        public static void OpenDestinationFolder(string folder)
        {
            if (Settings.OpenDestinationFolderWhenBakeFinished)
                Process.Start(folder);
        }

        /// <summary>
        /// Deletes the program's own folder under the system temp folder.
        /// </summary>
        public static void ClearTemp()
        {
            try
            {
                if (Directory.Exists(TempFolder))
                    Directory.Delete(TempFolder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Reads the UpdateInfo XML at Settings.UpdateInfoUrl, an address or a file path, unless
        /// valid info is already held and force is not set. On any failure the info stays as it
        /// was.
        /// </summary>
        public static void GetUpdateInfo(bool force)
        {
            if (updateInfo.isValid && !force)
                return;
            try
            {
                using (XmlReader reader = XmlReader.Create(Settings.UpdateInfoUrl))
                {
                    var info = (UpdateInfo)new XmlSerializer(typeof(UpdateInfo)).Deserialize(reader);
                    info.isValid = true;
                    updateInfo = info;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
