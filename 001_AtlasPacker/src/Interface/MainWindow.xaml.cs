/*
 * Hosts the editor's main window. At startup it creates a new project and hooks the atlas view,
 * the property grid and the progress bar into it. Mouse handlers on the grid work together: a left
 * press on empty space starts a rubber-band rectangle, moves resize it, and the release turns it
 * into a selection in the view's canvas coordinates. The middle button pans and the wheel zooms
 * through the clamped Scale property. Keys and buttons call project operations, and new, load and
 * close first offer to save unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Xceed.Wpf.Toolkit.PropertyGrid;
using static AtlasPacker.AtlasUnit.Atlas;

namespace AtlasPacker
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Last mouse position in grid coordinates; middle-button panning moves the view by the
        /// distance from this point.
        /// </summary>
        Point capturedScrollpoint;

        public MainWindow()
        {
            // Set before InitializeComponent so elements bound to Donate start from true rather
            // than the registered default of false.
            Donate = true;

            InitializeComponent();

            // Replaces Project.CurrentProject, which the project property reads, so the wiring
            // below uses the newly created project.
            AtlasUnit.Atlas.Project.NewProject(AtlasPackerApp.Settings.DefaultUserSettings);
            pgv.SelectedObject = project.Atlas;
            atlasViewControl.AtlasSource = project.Atlas;
            atlasViewControl.OnSelectionChanged += this.AtlasViewControl_OnSelectionChanged;

            UpdateTitle();

            // The same callback is handed to the app and to the texture loader, so their progress
            // reports reach this window's progress bar and status label.
            AtlasPackerApp.Callback               = progressCallback;
            Controls.TextureLoader.Settings = new Controls.TextureLoader.LoaderSettings(progressCallback);
        }

        /// <summary>
        /// The binding source is the current project object, so this must run again whenever
        /// CurrentProject is replaced (new, load, save) or the title would keep following the old
        /// project.
        /// </summary>
        void UpdateTitle()
        {
            var titleBinding = new Binding("ProjectName") { Source = project };
            SetBinding(Window.TitleProperty, titleBinding);
        }

        /// <summary>
        /// True between BeginDrawSelection and EndDrawSelection while a rubber-band rectangle is
        /// being dragged.
        /// </summary>
        bool selectionMode;
        /// <summary>
        /// Anchor corner of the rubber band, in grid coordinates.
        /// </summary>
        Point selectionPoint;
        /// <summary>
        /// When the grid shows a single item, the edited value is copied to every selected item by
        /// looking up the same public property by name through reflection.
        /// </summary>
        private void Pgv_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            Type selectedType = pgv.SelectedObject.GetType();
            // The type check is exact, so subclasses of AtlasUnit, the atlas, settings and
            // multi-item proxies are all skipped here.
            if (selectedType != typeof(AtlasUnit))
                return;

            var propertyItem     = (PropertyItem)e.OriginalSource;
            PropertyInfo propInfo = selectedType.GetProperty(propertyItem.PropertyDescriptor.Name);

            // Descriptors with no matching writable CLR property are ignored rather than failing
            // in SetValue.
            if (propInfo != null && propInfo.CanWrite)
            {
                foreach (var selected in atlasViewControl.GetSelection())
                {
                    propInfo.SetValue(selected, e.NewValue);
                }
            }
        }



        /// <summary>
        /// Scale defaults to 1.0 and binds two-way; every assigned value first passes through
        /// ConstrainToRange.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register("Scale", typeof(double), typeof(MainWindow),
                                                                                               new FrameworkPropertyMetadata(1.0,
                                                                                                                             FrameworkPropertyMetadataOptions.BindsTwoWayByDefault |
                                                                                                                             FrameworkPropertyMetadataOptions.Journal, null,
                                                                                                                             new CoerceValueCallback(ConstrainToRange)));

        /// <summary>
        /// Clamps the zoom factor to roughly 0.2..10. For example 12.0 becomes 10.0, 0.05 becomes
        /// the minimum, and 3.5 is returned unchanged.
        /// </summary>
        internal static object ConstrainToRange(DependencyObject d, object value)
        {
            double min = 0.2f;
            double v = (double)value;
            if (v < min)
            {
                return min;
            }

            double max = 10.0;
            if (v > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// Returns false only for positive or negative infinity; NaN passes as valid.
        /// </summary>
        private static bool IsValidDoubleValue(object value)
        {
            double v = (double)value;
            bool isValid = !double.IsInfinity(v);
            return isValid;
        }

        [Category("Behavior")]
        [Bindable(true)]
        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            // Bindings and direct SetValue calls do not go through this setter, so the explicit
            // OnPropertyChanged only runs when code assigns Scale, as the mouse-wheel handler
            // does.
            set
            {
                object oldValue = GetValue(ScaleProperty);
                SetValue(ScaleProperty, value);
                OnPropertyChanged(new DependencyPropertyChangedEventArgs(ScaleProperty, oldValue, value));
            }
        }
        /// <summary>
        /// Chooses what the property grid edits: the atlas itself when nothing is selected, the
        /// item itself for one item, or a SelectionProxy wrapping the list for several.
        /// </summary>
        void AtlasViewControl_OnSelectionChanged(object sender, List<AtlasUnit> selection)
        {
            object selectedObject = null;

            if (selection.Count > 0)
            {
                if (selection.Count == 1)
                {
                    selectedObject = selection[0];
                }
                else
                {
                    selectedObject = new SelectionProxy(selection);
                }
            }
            else
            {
                selectedObject = project.Atlas;
            }

            pgv.SelectedObject                = selectedObject;
            pgv.DataContext = selectedObject;
            pgv.SelectedObject = selectedObject;

            // Update and ExpandAllProperties rebuild the grid so the rows of the new object show
            // expanded.
            pgv.Update();
            pgv.ExpandAllProperties();
        }

        private void ImportFromFiles_Click(object sender, RoutedEventArgs e)
        {
            // The items returned by the import become the new selection.
            atlasViewControl.Select(project.ImportFromFiles());
        }

        private void NewItemButton_Click(object sender, RoutedEventArgs e)
        {
            AtlasUnit newItem = project.Atlas.NewItem();
            atlasViewControl.Select(newItem);
        }

        /// <summary>
        /// The whole window is disabled while the bake is awaited, so no edits can happen mid-bake.
        /// </summary>
        private async void BakeButton_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            await project.Atlas.Bake(progressCallback);
            IsEnabled =  true;

            progressCallback("Done", 0.0f);
        }

        /// <summary>
        /// Dispatcher.Invoke marshals the update to the UI thread and blocks the caller until it
        /// completes. Progress is a 0..1 fraction, so 0.5 shows as 50.
        /// </summary>
        private void progressCallback(string message, float progress)
        {
            Dispatcher.Invoke(new Action(() =>
                                         {
                                             Progress.Value    = progress * 100.0f;
                                             StatusLabel.Content = message;
                                         }));
        }

        private void Grid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A right click opens a context menu built from the commands of the object shown in
            // the grid, when that object implements ISelectionInterface.
            if (e.ChangedButton == MouseButton.Right && pgv.SelectedObject != null)
            {
                var selection   = (pgv.SelectedObject as ISelectionInterface);

                if (selection != null)
                {
                    var options     = selection.GetMenuOptions(); 
                    var listMenu  = new ContextMenu();

                    foreach (var item in options)
                    {
                        var menuItem = new MenuItem();

                        menuItem.Header = item.menuLine;

                        // Add icon if provided
                        Image icon    = new Image();
                        icon.Source   = item.icon;
                        menuItem.Icon = icon;

                        // Each handler captures its own loop item, so a click runs the commandIdx
                        // of the entry that was clicked.
                        menuItem.Click += (sObject, eArgs) =>
                                          {
                                              selection.ExecuteCommand(item.commandIdx);
                                          };

                        listMenu.Items.Add(menuItem);
                    }

                    listMenu.PlacementTarget = e.Source as UIElement;
                    listMenu.IsOpen          = true;
                }
            }

            // Finishes a rubber-band drag. The old selection is cleared and replaced by the items
            // inside the rectangle.
            if(EndDrawSelection())
            {
                atlasViewControl.ClearSelection();

				// Get the source for relative coordinates
                UIElement sourceElement = atlasViewControl.targetCanvas;

                // Determine the point under the mouse pointer
                Point startPoint            = grid.TranslatePoint(selectionPoint, sourceElement);
                // The start corner comes from grid coordinates and the end corner from window
                // coordinates; both are translated into the target canvas so the rectangle matches
                // item positions. Rect accepts any two opposite corners, so dragging up and to the
                // left also works.
                Point endPoint              = window.TranslatePoint(e.GetPosition(window), sourceElement);

                Rect selectionRectangle = new Rect(startPoint, endPoint);

                atlasViewControl.Select(selectionRectangle);
                
                e.Handled = true;
            }

            // Releases the capture taken in grid_MouseDown, so later moves no longer route to the
            // grid.
            grid.ReleaseMouseCapture();
        }

        /// <summary>
        /// Repacks only the selected items, or all atlas items when nothing is selected.
        /// RepackAsync is not awaited, so the grid is reset to the atlas straight away.
        /// </summary>
        void DoRepack()
        {
            IList<AtlasUnit> selection = project.Atlas.Items;
            if (atlasViewControl.GetSelection().Count > 0)
            {
                selection = atlasViewControl.GetSelection();
            }

            Project.CurrentProject.RepackAsync(selection, AtlasPackerApp.Callback);

            pgv.SelectedObject = project.Atlas;
        }

        private void RepackButton_Click(object sender, RoutedEventArgs e)
        {
            DoRepack();
        }

        private void testview_MouseUp_1(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// The wheel delta is scaled by 0.001. A standard notch of 120 adds 0.12, so 1.0 becomes
        /// 1.12. The coerced value is what the view receives, for example 9.95 plus 0.12 stays 10.
        /// The mouse position relative to BaseGrid is passed as the zoom pivot.
        /// </summary>
        private void Grid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            Scale += e.Delta * 0.001;
            Point mousePos = e.GetPosition(atlasViewControl.BaseGrid);
            atlasViewControl.Scale((float)Scale, mousePos);
        }

        /// <summary>
        /// The rubber band is placed with its top-left Margin at the anchor and zero size.
        /// grid_MouseMove grows it afterwards.
        /// </summary>
        private void BeginDrawSelection(Point coords)
        {
            selectionPoint             = coords;
            selectionRect.Visibility   = Visibility.Visible;
            selectionRect.Margin       = new Thickness(selectionPoint.X, selectionPoint.Y, 0, 0);
            selectionRect.Width        = 0;
            selectionRect.Height       = 0;
            selectionMode              = true;
        }

        /// <summary>
        /// Returns whether a drag was in progress, hides the rectangle, and resets the flag so a
        /// second release does nothing.
        /// </summary>
        private bool EndDrawSelection()
        {
            if (!selectionMode)
                return false;

            selectionRect.Visibility = Visibility.Hidden;
            selectionMode            = false;

            return true;
        }

        /// <summary>
        /// Gives the window keyboard focus, so window_PreviewKeyUp later sees the window as the key
        /// source.
        /// </summary>
        private void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Activate();
            this.Focusable = true;
            Keyboard.ClearFocus();
            Keyboard.Focus(this);

            capturedScrollpoint = e.GetPosition(grid);

            // deselect everything if clicked on empty space
            if (e.LeftButton == MouseButtonState.Pressed && (e.Source == grid || e.Source == atlasViewControl))
            {
                atlasViewControl.ClearSelection();
                grid.CaptureMouse();
            }

            // The rubber band starts only if the capture succeeded, so moves outside the grid
            // still reach it.
            if (Mouse.Captured == grid && e.LeftButton == MouseButtonState.Pressed)
            {
                BeginDrawSelection(capturedScrollpoint);
            }
        }

        /// <summary>
        /// Handles both panning and rubber-band resizing on the same move events.
        /// </summary>
        private void grid_MouseMove(object sender, MouseEventArgs e)
        {
            Vector scrollToPoint = e.GetPosition(grid) - capturedScrollpoint;

            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                atlasViewControl.Pan(scrollToPoint);

                // Resetting the reference point makes each pan step incremental. From (100,100) to
                // (110,95), the view pans by (10,-5), and the next move is measured from (110,95).
                capturedScrollpoint = e.GetPosition(grid);
            }

            if (selectionMode)
            {
                Point nowPoint       = e.GetPosition(grid);
                double diffPointX    = nowPoint.X - selectionPoint.X;
                double diffPointY    = nowPoint.Y - selectionPoint.Y;

                // drag selection
                selectionRect.Margin = new Thickness(Math.Min(selectionPoint.X, nowPoint.X), Math.Min(selectionPoint.Y, nowPoint.Y), 0, 0);
                selectionRect.Width  = Math.Abs(diffPointX);
                selectionRect.Height = Math.Abs(diffPointY);
            }
        }

        /// <summary>
        /// Shortcuts apply only when the window itself is the key source, so typing in the property
        /// grid or other controls does not trigger them. Every shortcut except F (focus on center)
        /// is blocked while the atlas is frozen.
        /// </summary>
        private void window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Source != window)
                return;

            // command with input parameters goes here
            if (e.Key == Key.Delete && !project.Atlas.IsFrozen)
            {
                atlasViewControl.DeleteSelectedItems();
            }
            else if (e.Key == Key.F)
            {
                atlasViewControl.FocusOnCenter();
            }
            else if (e.Key == Key.OemMinus && !project.Atlas.IsFrozen)
            {
                var selection = atlasViewControl.GetSelection();
                foreach (var item in selection)
                {
                    item.ExecuteCommand(AppCommands.CMD_DECREASE);
                }
            }
            else if (e.Key == Key.OemPlus && !project.Atlas.IsFrozen)
            {
                var selection = atlasViewControl.GetSelection();
                foreach (var item in selection)
                {
                    item.ExecuteCommand(AppCommands.CMD_INCREASE);
                }
            }
            else if (e.Key == Key.Return && !project.Atlas.IsFrozen)
            {
                // Return works like DoRepack but leaves the property grid as it is.
                if (atlasViewControl.GetSelection().Count > 0)
                {
                    Project.CurrentProject.RepackAsync(atlasViewControl.GetSelection(), AtlasPackerApp.Callback);
                }
                else
                {
                    Project.CurrentProject.RepackAsync(project.Atlas.Items, AtlasPackerApp.Callback);
                }
            }
            else if (e.Key == Key.A && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) && !project.Atlas.IsFrozen)
            {
                atlasViewControl.Select(project.Atlas.Items);
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            AtlasPackerApp.SaveProject();
            UpdateTitle();
        }

        private void SaveAsButton_Click(object sender, RoutedEventArgs e)
        {
            AtlasPackerApp.SaveProject(true);
            UpdateTitle();
        }

        /// <summary>
        /// Yes saves through the save button path, No discards, and Cancel or closing the prompt
        /// aborts. A project is created only when the dialog result is true.
        /// </summary>
        private void NewProjectButton_Click(object sender, RoutedEventArgs e)
        {
            if (project.IsModified)
            {
                MessageBoxResult saveRes = System.Windows.MessageBox.Show("The project has unsaved chages. Do you want to save changes?", "New Project", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                switch (saveRes)
                {
                    case MessageBoxResult.Yes:
                        // Do a save
                        SaveButton_Click(sender, e);
                        break;
                    case MessageBoxResult.No:
                        // Do not save anything.
                        break;
                    default:
                        return;
                }
            }

            Forms.NewProjectWindow newProjectDialog = new Forms.NewProjectWindow();
            if (newProjectDialog.ShowDialog() == true &&
                newProjectDialog.DialogResult.HasValue &&
                newProjectDialog.DialogResult.Value == true)
            {
                AtlasUnit.Atlas.Project.NewProject(newProjectDialog.Settings);
                // The project property now returns the new project, so the view and the grid are
                // pointed at its atlas again.
                atlasViewControl.AtlasSource = project.Atlas;
                pgv.SelectedObject           = project.Atlas;

                // change things according to selected settings
                UpdateTitle();
            }

        }

        /// <summary>
        /// Yes saves straight to the existing file when there is one, otherwise it goes through the
        /// save path that can ask for a file.
        /// </summary>
        private void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            if (project.IsModified)
            {
                MessageBoxResult saveRes = System.Windows.MessageBox.Show("The project has unsaved changes. Do you want to save changes?", "Load Project", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                switch (saveRes)
                {
                    case MessageBoxResult.Yes:
                        // Do a save
                        if (System.IO.File.Exists(project.ProjectPath))
                        {
                            // if we already have some save path
                            AtlasUnit.Atlas.Project.SaveProject(project.ProjectPath);
                        }
                        else
                        {
                            // if saving into new file, show the file dialog
                            SaveButton_Click(sender, e);
                        }

                        break;
                    case MessageBoxResult.No:
                        // Do not save anything.
                        break;
                    default:
                        return;
                }
            }

            AtlasPackerApp.LoadProject();

            // After loading, a null current project stops the rewiring of the view, the grid and
            // the title.
            if (project == null)
                return;

            atlasViewControl.AtlasSource = project.Atlas;
            pgv.SelectedObject           = project.Atlas;

            UpdateTitle();
        }

        /// <summary>
        /// Setting e.Cancel to true keeps the window open. This happens on Cancel or when the
        /// prompt is dismissed, while Yes and No let the window close.
        /// </summary>
        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (project.IsModified)
            {
                MessageBoxResult saveRes = 
                                        System.Windows.MessageBox.Show("The project has unsaved changes. Do you want to save changes?",
                                                                       "Save Project",
                                                                       MessageBoxButton.YesNoCancel,
                                                                       MessageBoxImage.Exclamation);

                switch (saveRes)
                {
                    case MessageBoxResult.Yes:
                        // Do a save
                        if (System.IO.File.Exists(project.ProjectPath))
                        {
                            // if we already have some save path
                            AtlasUnit.Atlas.Project.SaveProject(project.ProjectPath);
                        }
                        else
                        {
                            // if saving into new file, show the file dialog
                            SaveButton_Click(sender, new RoutedEventArgs());
                        }
                        break;
                    case MessageBoxResult.No:
                        // Do not save anything.
                        e.Cancel = false;
                        break;
                    default:
                        e.Cancel = true;
                        return;
                }
            }
        }

        // Donation block
        public bool Donate
        {
            get { return (bool)GetValue(DonateProperty); }
            set { SetValue(DonateProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Donate.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DonateProperty =
            DependencyProperty.Register("Donate", typeof(bool), typeof(AtlasPacker.MainWindow), new PropertyMetadata(false));

        /// <summary>
        /// Shows the donation dialog only when update information is already available. Otherwise
        /// it requests the information again and reports a connection error.
        /// </summary>
        private void DonateButton_Click(object sender, RoutedEventArgs e)
        {
            if (AtlasPackerApp.HasUpdateInfo)
            {
                Forms.DonateScreen dscr = new Forms.DonateScreen();
                dscr.ShowDialog();
            }
            else
            {
                // If no server data, just update the update info and show the message box.
                AtlasPackerApp.GetUpdateInfo(false);
                System.Windows.MessageBox.Show("Can't connect to server. Please check your internet connection and try again.", "Connection error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The grid then shows the application settings. Selecting an item or creating or
            // loading a project puts other objects back.
            pgv.SelectedObject = AtlasPackerApp.Settings;
        }

        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            Forms.AboutScreenDonate aboutDialog = new Forms.AboutScreenDonate();
            aboutDialog.ShowDialog();
        }

        /// <summary>
        /// Closing the main window shuts down the application, including any other windows still
        /// open.
        /// </summary>
        private void window_Closed(object sender, EventArgs e)
        {
            // Close the entire application.
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// The drop is offered as a copy only when every dragged path is a supported image. Other
        /// data formats yield null from GetData and are refused.
        /// </summary>
        private void grid_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

            // Set Effects to notify the drag source what effect
            // the drag-and-drop operation will have.
            if (CanOpenTextures(files))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Returns false for null, for an empty array, or as soon as any path is not a supported
        /// image, so a drop is all or nothing.
        /// </summary>
        bool CanOpenTextures(string[] d)
        {
            if (d == null)
                return false;

            if (d.Length == 0)
                return false;

            foreach (string item in d)
            {
                if (!AtlasPackerApp.IsSupportedImage(item))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The check is repeated because Drop can still be raised whatever Effects said. The new
        /// items created from the files become the selection.
        /// </summary>
        private void grid_Drop(object sender, System.Windows.DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (!CanOpenTextures(files))
                return;
            atlasViewControl.Select(project.Atlas.NewItem(files));
        }

        /// <summary>
        /// Always reads Project.CurrentProject, so it refers to the replacement after a new project
        /// or a load without any field to refresh.
        /// </summary>
        public Project project
        { 
            get 
            {
                return Project.CurrentProject;
            }
        }
    }
}
