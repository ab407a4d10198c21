using System.Windows;

namespace AtlasPacker.Forms
{
    /// <summary>
    /// Lists the donation wallets of the update info, each address in a box it can be copied from.
    /// </summary>
    public partial class DonateScreen : Window
    {
        public DonateScreen()
        {
            InitializeComponent();
            Wallets.ItemsSource = AtlasPackerApp.UpdateInfo.DonateInfo;
        }
    }
}
