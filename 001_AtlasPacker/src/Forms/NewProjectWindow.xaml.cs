/*
 * Lets the user pick, edit, add and remove atlas settings presets kept in the application's shared
 * preset list before a new project is created. When the user selects a preset, a new AtlasSettings
 * built from it becomes CurrentPreset, and its index is stored as the app's default; the caller
 * reads Settings after the dialog result is set. The combo box gets its items through a one-time
 * binding, either to the shared list or, when that list is empty, to a one-item collection holding
 * the default settings. Because of this, SetPresetSelectorSource must run again whenever the
 * source has to change. Saving opens SavePresetDialog on the current preset and appends what it
 * returns to the shared list.
 */
using AtlasPacker;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace AtlasPacker.Forms
{
    /// <summary>
    /// Interaction logic for NewProjectWindow.xaml
    /// </summary>
    public partial class NewProjectWindow : Window
    {
        private List<TextureInfo> textureInfos = new List<TextureInfo>();




        /// <summary>
        /// Registered as a dependency property so the window's XAML can bind to the preset being
        /// edited.
        /// </summary>
        public static readonly DependencyProperty CurrentPresetProperty =
            DependencyProperty.Register("CurrentPreset", typeof(AtlasSettings), typeof(NewProjectWindow), new PropertyMetadata(default(AtlasSettings)));

        public AtlasSettings CurrentPreset
        {
            get
            {
                return (AtlasSettings)GetValue(CurrentPresetProperty);
            }
            set
            {
                SetValue(CurrentPresetProperty, value);
            }
        }


        public AtlasSettings Settings
        {
            // The same object as CurrentPreset, built from the selected item rather than being the
            // list entry itself.
            get {  return CurrentPreset; }
        }


        public NewProjectWindow()
        {
            InitializeComponent();

            // With no saved presets, the selector shows only the built-in default settings.
            SetPresetSelectorSource(AtlasPackerApp.Settings.ListOfPresets.Count == 0);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            
            
            DialogResult = true;
            
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void RemovePresetButton_Click(object sender, RoutedEventArgs e)
        {
            if(AtlasPackerApp.Settings.ListOfPresets.Count > 0)
            {
                AtlasPackerApp.Settings.ListOfPresets.RemoveAt(PresetSelector.SelectedIndex);
                // If items remain, select the first one and keep the current source; otherwise
                // fall through to the default-only source.
                if (PresetSelector.Items.Count != 0)
                {
                    PresetSelector.SelectedIndex = 0;
                    return;
                }
                    
            }
            // Reached when the list was already empty or has just become empty.
            SetPresetSelectorSource(true);

        }

        private void SetPresetSelectorSource(bool bUseDefault)
        {
            var source = AtlasPackerApp.Settings.ListOfPresets;
            if (bUseDefault)
            {
                source = new System.Collections.ObjectModel.ObservableCollection<AtlasSettings>();
                source.Add(AtlasSettings.DefaultSettings());
            }

            var binding = new Binding(".");
            binding.Source = source;
            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            // OneTime means the items source is read once, so a changed source needs a new binding
            // from this method.
            binding.Mode = BindingMode.OneTime;
            PresetSelector.SetBinding(ItemsControl.ItemsSourceProperty, binding);
            // Restores the index saved by the last selection, so reopening the window shows the
            // preset chosen before.
            PresetSelector.SelectedIndex = AtlasPackerApp.Settings.DefaultPresetIndex;
        }

        private void SavePresetButton_Click(object sender, RoutedEventArgs e)
        {
            SavePresetDialog d = new SavePresetDialog(CurrentPreset);


            if (d.ShowDialog() == true)
            {
                // The dialog was given CurrentPreset as its data context, so this copies the
                // edited values into a new preset.
                CurrentPreset = new AtlasSettings(((AtlasSettings)d.DataContext));
                AtlasPackerApp.Settings.ListOfPresets.Add(CurrentPreset);
                // Rebinds to the shared list in case the selector was showing the default-only
                // collection.
                SetPresetSelectorSource(false);
                // Selects the appended preset, for example index 2 when the list now has three
                // entries, which fires SelectionChanged.
                PresetSelector.SelectedIndex = AtlasPackerApp.Settings.ListOfPresets.Count - 1;
            }
        }

        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void PresetSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PresetSelector.SelectedItem != null)
            {
                // Saved here and read back when the selector is rebound.
                CurrentPreset = new AtlasSettings((AtlasSettings)(PresetSelector.SelectedItem));
                AtlasPackerApp.Settings.DefaultPresetIndex = PresetSelector.SelectedIndex;
            }
        }
    }
}
