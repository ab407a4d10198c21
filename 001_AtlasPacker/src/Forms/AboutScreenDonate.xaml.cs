using System.Reflection;
using System.Windows;

namespace AtlasPacker.Forms
{
    /// <summary>
    /// The program's name and version and, when the update info is there, the latest version and
    /// what it brings.
    /// </summary>
    public partial class AboutScreenDonate : Window
    {
        public AboutScreenDonate()
        {
            InitializeComponent();
            AssemblyName program = Assembly.GetExecutingAssembly().GetName();
            ProgramLabel.Text = program.Name + " " + program.Version;
            if (AtlasPackerApp.HasUpdateInfo)
            {
                LatestVersionLabel.Text = "Latest version: " + AtlasPackerApp.UpdateInfo.Version;
                WhatsNewText.Text = AtlasPackerApp.UpdateInfo.WhatsNew;
            }
        }
    }
}
