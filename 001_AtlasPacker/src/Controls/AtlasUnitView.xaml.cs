/*
 * Shows one AtlasUnit on the atlas canvas as an image with a selection frame and a size label. The
 * owning view creates it, calls Scale when the zoom changes, calls Update to refresh the label,
 * and calls LoadTexture with a preview path. The texture then arrives through a callback and is
 * applied on the control's dispatcher.
 */
using AtlasPacker;
using System;
using System.Diagnostics.Contracts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AtlasPacker.Controls
{
    public partial class AtlasUnitView : UserControl
    {
        public event DependencyPropertyChangedEventHandler PropertyChanged;

        float screenSize;

        /// <summary>
        /// Zero when a constructor without ScreenSize was used. For example, screenSize 512 at
        /// scale 2 gives 1024.
        /// </summary>
        public float Zoom => scale * screenSize;

        private AtlasUnit AtlasUnitSource;

        bool selected = false;

        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                // Collapsed rather than Hidden, so the frame takes no layout space while
                // unselected.
                SelectionFrame.Visibility = value ? Visibility.Visible : Visibility.Collapsed;

                selected = value;
            }
        }
        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            // Only assignments through this CLR property update Image.Source and raise
            // PropertyChanged. A binding or a direct SetValue on SourceProperty skips this setter.
            set
            {
                var oldValue = Source;
                SetValue(SourceProperty, value);
                Image.Source = value;
                PropertyChanged?.Invoke(this, new DependencyPropertyChangedEventArgs(SourceProperty, oldValue, value));
            }
        }

        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source",
            typeof(ImageSource), typeof(AtlasUnitView));

        public AtlasUnitView()
        {
            InitializeComponent();
            Selected = false;
        }

        public AtlasUnitView(AtlasUnit AtlasUnitSource)
        {
            InitializeComponent();
            this.AtlasUnitSource = AtlasUnitSource;
            Selected = false;
        }

        public AtlasUnitView(AtlasUnit AtlasUnitSource, float ScreenSize) : this(AtlasUnitSource)
        {
            this.screenSize = ScreenSize;
        }

        /// <summary>
        /// Ignores zero and negative scales. Each of the four properties must carry a binding,
        /// because GetBindingExpression returns null otherwise. UpdateTarget re-reads each source
        /// so position and size follow the new scale, and UpdateLayout then applies layout at once.
        /// </summary>
        internal void Scale(float Scale)
        {
            if(Scale > 0)
            {
                scale = Scale;
                GetBindingExpression(WidthProperty).UpdateTarget();
                GetBindingExpression(HeightProperty).UpdateTarget();
                GetBindingExpression(Canvas.LeftProperty).UpdateTarget();
                GetBindingExpression(Canvas.TopProperty).UpdateTarget();
                Update();
                this.UpdateLayout();
            }
        }

        float scale = 1;

        internal void Update()
        {
            SizeLabel.GetBindingExpression(ContentProperty).UpdateTarget();
        }

        string currentPreviewPath = "";

        public void LoadTexture(string previewTexturePath)
        {
            (BaseGrid.Background as SolidColorBrush).Color = AtlasUnitSource.BackgroundColor;
            // The cached path stops repeated loads of the texture already shown.
            if (previewTexturePath == currentPreviewPath)
                return;

            currentPreviewPath = previewTexturePath;
            TextureLoader.LoadTexture(previewTexturePath, OnTextureLoaded);
        }

        void OnTextureLoaded(BitmapSource texture)
        {
            if(texture == null)
            {
                // Clearing the cache lets a later call with the same path try the load again.
                currentPreviewPath = "";
            }
            else
            {
                // Assigning through Dispatcher.Invoke runs on the control's thread, whichever
                // thread the loader calls back on. The clone gives the Image its own bitmap.
                this.Dispatcher.Invoke(new Action(delegate ()
                {
                    Image.Source = texture.Clone();
                }));
            }
        }
    }
}
