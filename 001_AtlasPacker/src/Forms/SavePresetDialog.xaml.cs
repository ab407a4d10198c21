/*
 * A modal dialog that edits whatever object it is given as DataContext through its XAML bindings.
 * Save closes it with a true result and Close with false, which ShowDialog returns to the caller.
 */
using System.Windows;
using System.Windows.Controls;

namespace AtlasPacker.Forms
{
    /// <summary>
    /// Interaction logic for SavePresetDialog.xaml
    /// </summary>
    public partial class SavePresetDialog : Window
    {
        public SavePresetDialog(object dataSource)
        {
            InitializeComponent();
            // NewProjectWindow reads this data context back after a true result.
            this.DataContext = dataSource;
        }

        public SavePresetDialog()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();

        }
    }
}
