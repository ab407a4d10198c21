using System;
using System.Collections.Generic;
using System.Windows;

namespace AtlasPacker.Forms
{
    /// <summary>
    /// Asks how the items of a repack are grouped: the columns and rows of the group, the sort
    /// order and the size alignment. The choices start from and are saved back to the program
    /// settings.
    /// </summary>
    public partial class GroupAndArrangeDialog : Window
    {
        public int Cols { get; set; }
        public int Rows { get; set; }
        public SortMode SortMode { get; set; }
        public bool InverseOrder { get; set; }
        public bool UseUniformDistribution { get; set; }
        public SizeAlignMode SizeAlignMode { get; set; }

        public GroupAndArrangeDialog(IList<AtlasUnit> items)
        {
            // A square of columns that holds every item, and the rows those items fill.
            Cols = (int)Math.Ceiling(Math.Sqrt(items.Count));
            Rows = (items.Count + Cols - 1) / Cols;

            var settings = AtlasPackerApp.Settings;
            SortMode = settings.SortMode;
            InverseOrder = settings.InverseOrder;
            UseUniformDistribution = settings.UseUniformDistribution;
            SizeAlignMode = settings.SizeAlignMode;

            InitializeComponent();
            SortModeSelector.ItemsSource = Enum.GetValues(typeof(SortMode));
            SizeAlignModeSelector.ItemsSource = Enum.GetValues(typeof(SizeAlignMode));
            DataContext = this;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (Cols < 1 || Rows < 1)
            {
                MessageBox.Show("Columns and rows must be at least 1.", "Group and Arrange", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var settings = AtlasPackerApp.Settings;
            settings.SortMode = SortMode;
            settings.InverseOrder = InverseOrder;
            settings.UseUniformDistribution = UseUniformDistribution;
            settings.SizeAlignMode = SizeAlignMode;

            DialogResult = true;
        }
    }
}
