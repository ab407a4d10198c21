/*
 * Defines a texture-atlas editor's model. AtlasUnit is a rectangle of grid cells holding one image
 * path per output texture, Atlas owns the units with the settings and a Grid that places them, and
 * Project keeps the current atlas and saves or loads it as XML. Atlas keeps every unit's texture
 * list aligned by index with its own list through collection-change events, and it recomputes
 * UnitSize from the grid width after each repack or grid resize. Repacking and baking run on
 * worker tasks and report start and end through OnAsyncFinished. Baking draws each unit onto one
 * Magick.NET canvas per output texture and writes a UV placement XML beside the images.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ImageMagick;
using Color = System.Windows.Media.Color;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using System.Collections;
using AtlasPacker.Forms;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace AtlasPacker
{
    /// <summary>
    /// Lets a selected object offer context-menu entries; each option carries a command id that is
    /// handed back to ExecuteCommand on the same object, and both implementers here switch over
    /// AppCommands ids.
    /// </summary>
    public interface ISelectionInterface
    {
        List<InterfaceMenuOption> GetMenuOptions();
        void ExecuteCommand(uint commandIdx);
    }

    /// <summary>
    /// A rectangle measured in grid cells and placed at X,Y cells, carrying one TextureInfo per
    /// atlas output texture. Atlas is nested inside this class and Project inside Atlas, which is
    /// what lets them read and write the private textures, rotation and padding fields directly.
    /// </summary>
    public class AtlasUnit : INotifyPropertyChanged, IXmlSerializable, ISelectionInterface
    {
        /// <summary>
        /// One entry per atlas output texture, in the same order as Atlas.OutTextureNames;
        /// Atlas.OutTextureNames_CollectionChanged edits this list by index to keep the two
        /// aligned.
        /// </summary>
        private List<TextureInfo> textures = new List<TextureInfo>();
        /// <summary>
        /// Unrotated size in grid cells; the Width and Height properties swap these two fields when
        /// rotation is not a multiple of 180.
        /// </summary>
        public int height = 1;
        private int width = 1;
        private int padding = 0;
        private string objectName = "atlasItem";
        private ListPropertyGridAdapter texturesSet;
        /// <summary>
        /// Owning atlas; it stays null after the protected constructor until LoadProject passes the
        /// unit to Atlas.Add. AtlasPixelSize and the Delete command need it set.
        /// </summary>
        protected Atlas atlas;
        private bool bIsLocked;
        /// <summary>
        /// Position in grid cells; X, Y and Position all read and write this one value, and only
        /// the Position setter compares before raising its event.
        /// </summary>
        private Vector2D position;
        private int rotation;

        [Category("Transform")]
        public float X { get => position.X; set { position.X = value; OnPropertyChanged("X"); } }

        [Category("Transform")]
        public float Y { get => position.Y; set { position.Y = value; OnPropertyChanged("Y"); } }

        [Category("Packing")]
        [Editor(typeof(PointPropertyEditor), typeof(PointPropertyEditor))]
        public Point AtlasPixelSize
        {
            // Pixel size on the baked atlas. TargetWidth is Size*AspectWidth, so this reduces to
            // Size*Width*UnitSize rounded up: Size 512, aspect 2:1, UnitSize 0.25 and Width 3 give
            // 1024*3*0.25/2 = 384 pixels. Width and Height already reflect rotation here.
            get
            {
                double width = Math.Ceiling(atlas.TargetWidth * Width * atlas.UnitSize / atlas.AspectWidth);
                double height = Math.Ceiling(atlas.TargetHeight * Height * atlas.UnitSize / atlas.AspectHeight);
                return new Point(width, height);
            }
        }

        [Category("Packing")]
        public int Padding { get => padding; set { padding = value > 0 ? value : 0; OnPropertyChanged("Padding"); } }

        [ExpandableObject]
        [DisplayName("Textures")]
        public ListPropertyGridAdapter TexturesSet
        {
            get
            {
                return texturesSet;
            }
            set
            {
                texturesSet = value;
            }
        }
        
        [Category("Packing")]
        [Description("Locked items will keep their position relative to each other when auto repacking is performed")]
        public bool Locked { get => bIsLocked; set { bIsLocked = value; OnPropertyChanged("Locked"); } }

        [ExpandableObject]
        [Browsable(false)]
        public Vector2D Position
        {
            get => position;
            set
            {
                if (value != position)
                {
                    position = value;
                    OnPropertyChanged("Position");
                }
            }
        }

        [XmlIgnore]
        [Browsable(false)]
        public double AspectRatio
        {
            get
            {
                // Uses the unrotated fields, so rotation does not change the ratio; a non-positive
                // height gives a large fixed value instead of dividing by zero.
                return height <= 0 ? 9999999 : (double)width / height;
            }
        }

        [Category("Transform")]
        [Editor(typeof(RotationEditor), typeof(RotationEditor))]
        public int Rotation
        {
            get
            {
                return rotation;
            }
            set
            {
                // Stored as given, with no wrapping into 0 to 359. Width, Height and
                // AtlasPixelSize are raised too because their values depend on whether rotation %
                // 180 is zero.
                rotation = value;
                OnPropertyChanged("Rotation");
                OnPropertyChanged("Width");
                OnPropertyChanged("Height");
                OnPropertyChanged("AtlasPixelSize");
            }
        }

        /// <summary>
        /// Parameterless constructor for deserialization: atlas stays null and TexturesSet stays
        /// unset until ReadXml reads a TexturesSet element, and the atlas reference is restored
        /// when LoadProject passes the unit to Atlas.Add.
        /// </summary>
        protected AtlasUnit()
        {

        }

        /// <summary>
        /// Each unit gets its own copy of every atlas texture entry, in atlas order, so a unit can
        /// point a slot at a different file without changing the atlas entries.
        /// </summary>
        public AtlasUnit(Atlas atlas)
        {
            TexturesSet = new ListPropertyGridAdapter(textures);
            this.atlas = atlas;
            foreach (TextureInfo texture in atlas.OutTextureNames)
            {
                TexturesSet.Add(new TextureInfo(texture));
            }
            TexturesSet.OnElementChanged += TexturesSet_OnElementChanged;
        }

        /// <summary>
        /// A change to any texture entry, its fill color among them, may change BackgroundColor, so
        /// listeners are told to re-read it.
        /// </summary>
        private void TexturesSet_OnElementChanged(object key, object value)
        {
            OnPropertyChanged("BackgroundColor");
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Finds a slot by texture name; null when no slot has it, which MapToMergedTexture handles
        /// by falling back to the atlas entry.
        /// </summary>
        public TextureInfo GetTexture(string textureID)
        {
            return textures.Find(p => p.Name == textureID);
        }
        /// <summary>
        /// Returns null for an index past the end of the list.
        /// </summary>
        public TextureInfo GetTexture(int textureIndex)
        {
            if (textureIndex >= textures.Count) return null;

            return textures[textureIndex];
        }

        [Category("Size")]
        public int Height
        {
            get
            {
                // With rotation 90 and stored width 2, height 1, Height reads 2 and Width reads 1;
                // -90 and 270 swap too, because % 180 is nonzero for them.
                return rotation % 180 != 0 ? width : height;
            }
            set
            {
                // Sizes below 1 become 1, and the value lands in whichever field the getter
                // currently shows as Height, so a rotated unit stores it in width.
                if (value <= 0) value = 1;
                if (rotation % 180 == 0)
                    height = value;
                else
                    width = value;
                OnPropertyChanged("Height");
                OnPropertyChanged("AtlasPixelSize");
            }
        }

        [Category("Size")]
        public int Width
        {
            get
            {
                return rotation % 180 != 0 ? height : width;
            }
            set
            {
                // Mirror of Height: clamped to at least 1 and stored in height while rotation %
                // 180 is nonzero.
                if (value <= 0) value = 1;
                if (rotation % 180 == 0)
                    width = value;
                else
                    height = value;
                OnPropertyChanged("Width");
                OnPropertyChanged("AtlasPixelSize");
            }
        }

        [Category("Packing")]
        public string ObjectName { get => objectName; set { objectName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ObjectName")); } }

        [Browsable(false)]
        public Color BackgroundColor
        {
            get
            {
                // Fill color of the slot the atlas previews; transparent when the unit has no
                // atlas or the preview index falls outside this unit's slots.
                return (atlas == null || atlas.PreviewTextureName >= textures.Count || atlas.PreviewTextureName < 0) ? System.Windows.Media.Colors.Transparent : textures[atlas.PreviewTextureName].BackgroundColor;
            }
        }

        private void OnPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        public XmlSchema GetSchema() { return (null); }

        /// <summary>
        /// Reads child elements in any order until the closing tag; each recognized case consumes
        /// its whole element, which is what advances the loop. X, Y, Width and Height go through
        /// the setters and raise events, while Padding, Rotation, Position and ObjectName are
        /// written straight to fields.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.ReadStartElement();
            while (!reader.EOF && reader.NodeType != XmlNodeType.EndElement)
            {
                switch (reader.Name)
                {
                    case "X":
                        X = reader.ReadElementContentAsFloat();
                        break;
                    case "Y":
                        Y = reader.ReadElementContentAsFloat();
                        break;
                    case "Padding":
                        padding = reader.ReadElementContentAsInt();
                        break;
                    case "Rotation":
                        rotation = reader.ReadElementContentAsInt();
                        break;
                    case "Width":
                        // WriteXml puts Width and Height before Rotation, so on a fresh unit they
                        // land in the stored fields while rotation is still 0, and the later
                        // Rotation element then decides which one each getter shows.
                        Width = reader.ReadElementContentAsInt();
                        break;
                    case "Height":
                        Height = reader.ReadElementContentAsInt();
                        break;
                    case "Position":
                        position = ReadVector2D(reader);
                        break;
                    case "ObjectName":
                        objectName = reader.ReadElementContentAsString();
                        break;
                    case "TexturesSet":
                        // The adapter is rebuilt around the new list and the change handler hooked
                        // again, because the previous adapter wrapped the list that was just
                        // replaced.
                        textures = ReadTextures(reader);
                        texturesSet = new ListPropertyGridAdapter(textures);
                        texturesSet.OnElementChanged += TexturesSet_OnElementChanged;
                        break;
                }
            }
            reader.ReadEndElement();
        }



        private List<TextureInfo> ReadTextures(XmlReader reader)
        {
            var ret = new List<TextureInfo>();
            // An empty TexturesSet element has no end tag, so the reader only steps past it and
            // the unit gets no slots.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return ret;
            }
            reader.ReadStartElement();
            // Each Texture element holds Key (slot name), Value (file path) and FillColor; any
            // other child is stepped over by Read, and a missing child leaves that TextureInfo
            // property at its default.
            while (reader.Name == "Texture")
            {
                reader.ReadStartElement();
                TextureInfo textureInfo = new TextureInfo();
                while (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "Key":
                            textureInfo.Name = reader.ReadElementContentAsString();
                            break;
                        case "Value":
                            textureInfo.Path = reader.ReadElementContentAsString();
                            break;
                        case "FillColor":
                            // WriteXml stores Color.ToString(), the #AARRGGBB form, which
                            // ColorConverter parses back to the same color.
                            var color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(reader.ReadElementContentAsString());
                            textureInfo.BackgroundColor = color;
                            break;
                        default:
                            reader.Read();
                            break;
                    }                    
                }
                reader.ReadEndElement();
                ret.Add(textureInfo);
            }
            reader.ReadEndElement();
            return ret;
        }

        private Vector2D ReadVector2D(XmlReader reader)
        {
            reader.ReadStartElement();
            // Takes the first two child elements as x then y by position; their element names are
            // not checked.
            float x = reader.ReadElementContentAsFloat();
            float y = reader.ReadElementContentAsFloat();
            reader.ReadEndElement();
            return new Vector2D(x, y);
        }

        public void WriteXml(XmlWriter writer)
        {
            // Rotation is zeroed while writing so Width and Height return the unrotated stored
            // fields; the real value is written from the saved copy and restored at the end.
            var unitRotation = rotation;
            rotation = 0;

            writer.WriteElementString("ObjectName", objectName);
            writer.WriteElementString("Width", Width.ToString());
            writer.WriteElementString("Height", Height.ToString());
            // Floats are written in the invariant form that ReadElementContentAsFloat reads back,
            // whatever the locale's decimal separator.
            writer.WriteElementString("X", XmlConvert.ToString(X));
            writer.WriteElementString("Y", XmlConvert.ToString(Y));
            writer.WriteElementString("Padding", Padding.ToString());
            writer.WriteElementString("Rotation", unitRotation.ToString());
            writer.WriteStartElement("Position");
            writer.WriteElementString("X", XmlConvert.ToString(position.X));
            writer.WriteElementString("Y", XmlConvert.ToString(position.Y));
            writer.WriteEndElement();
            writer.WriteStartElement("TexturesSet");
            // Each slot is written as Key, Value and FillColor, the shape ReadTextures expects.
            foreach (TextureInfo textureinfo in textures)
            {
                writer.WriteStartElement("Texture");
                writer.WriteElementString("Key", textureinfo.Name);
                writer.WriteElementString("Value", textureinfo.Path);
                writer.WriteElementString("FillColor", textureinfo.BackgroundColor.ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            rotation = unitRotation;
        }

        public List<InterfaceMenuOption> GetMenuOptions()
        {
            var ret = new List<InterfaceMenuOption>();
            // Each id matches a case in ExecuteCommand.
            ret.Add(new InterfaceMenuOption("Delete (Del)", AppCommands.CMD_DELETE, @"/AtlasPacker;component/Resources/Images/Buttons/icons8-delete-32.png"));
            ret.Add(new InterfaceMenuOption("Lock/Unlock", AppCommands.CMD_LOCK, @"/AtlasPacker;component/Resources/Images/Buttons/icons8-lock-32.png"));
            ret.Add(new InterfaceMenuOption("Increase size (+)", AppCommands.CMD_INCREASE, @"/AtlasPacker;component/Resources/Images/Buttons/icons8-plus-math-32.png"));
            ret.Add(new InterfaceMenuOption("Decrease size (-)", AppCommands.CMD_DECREASE, @"/AtlasPacker;component/Resources/Images/Buttons/icons8-subtract-32.png"));
            return ret;
        }

        public void ExecuteCommand(uint commandIdx)
        {
            switch (commandIdx)
            {
                default:
                    return;
                case AppCommands.CMD_DELETE:
                    // Deletion goes through the atlas, so it does nothing while the atlas is
                    // frozen by a repack.
                    atlas.DeleteItem(this);
                    break;
                case AppCommands.CMD_LOCK:
                    Locked = !Locked;
                    break;
                case AppCommands.CMD_INCREASE:
                    // The current, rotation-aware size goes through Aspect.Increase and is written
                    // back through the setters, which keep each side at least 1; Width is set
                    // before Height.
                    Aspect newSize = new Aspect(this.Width, this.Height);
                    newSize.Increase();
                    this.Width = newSize.Width;
                    this.Height = newSize.Height;
                    break;
                case AppCommands.CMD_DECREASE:
                    Aspect newSize2 = new Aspect(this.Width, this.Height);
                    newSize2.Decrease();
                    this.Width = newSize2.Width;
                    this.Height = newSize2.Height;
                    break;
            }
        }

        /// <summary>
        /// Owns the units, the settings (aspect, size, output names, format and texture list) and a
        /// Grid that assigns units to cells. Property changes mark it modified; repacking and
        /// baking run on worker tasks and report start and end through OnAsyncFinished, while
        /// IsFrozen blocks deletes, bakes and further repacks during a packing pass.
        /// </summary>
        public class Atlas : INotifyPropertyChanged, ISelectionInterface
        {
            /// <summary>
            /// Set only around the grid packing in Repack(ItemsCluster, callback); Bake checks it
            /// but does not set it.
            /// </summary>
            private bool m_IsFrozen;

            public delegate void FreezeDelegate(bool bNewState);
            /// <summary>
            /// Raised with true before a worker task starts and with false when that work ends.
            /// </summary>
            public event FreezeDelegate OnAsyncFinished;
            private AtlasSettings settings;
            private bool isModified;

            [System.Xml.Serialization.XmlIgnore]
            [Browsable(false)]
            public bool IsFrozen { get => m_IsFrozen; }

            [System.Xml.Serialization.XmlIgnore]
            [Browsable(false)]
            public bool IsModified { get => isModified; private set { isModified = value; OnPropertyChanged("ProjectName"); } }

            /// <summary>
            /// Follows the fill color of the previewed texture; UpdateBackgroundColor sets it
            /// through BackgroundColor.
            /// </summary>
            public System.Windows.Media.Color m_Color;
            private Grid grid = new Grid();

            [System.Xml.Serialization.XmlIgnore]
            [Browsable(false)]
            public Color BackgroundColor
            {
                get
                {
                    return m_Color;
                }
                private set
                {
                    m_Color = value;
                    OnPropertyChanged("BackgroundColor");
                }
            }
            ObservableCollection<AtlasUnit> items = new ObservableCollection<AtlasUnit>();
            /// <summary>
            /// Keeps every unit's textures list parallel to the atlas texture list by index. Add
            /// appends a copy of each new entry to every unit, Remove deletes at OldStartingIndex
            /// once per removed entry, Replace renames the matching slots but keeps each unit's
            /// path and color, and Reset clears every unit's slots. isModified is set on the field,
            /// so no event is raised for it here.
            /// </summary>
            private void OutTextureNames_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            {
                isModified = true;
                switch (e.Action)
                {
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                        foreach (var item in items)
                        {
                            foreach (var texture in e.NewItems)
                            {
                                // Copies go at the end of each unit's list, whatever
                                // NewStartingIndex says.
                                item.textures.Add(new TextureInfo((TextureInfo)texture));
                            }
                        }

                        break;
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                        foreach (var obj in e.OldItems)
                        {
                            foreach (var item in items)
                            {
                                // Removing at the same index once per removed entry takes out a
                                // contiguous run: removing two entries starting at 1 removes index
                                // 1 twice, which drops the old entries 1 and 2.
                                item.textures.RemoveAt(e.OldStartingIndex);
                            }
                        }
                        break;
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                        foreach (var item in items)
                        {
                            int idx = 0;
                            foreach (TextureInfo texture in e.NewItems)
                            {
                                item.textures[e.OldStartingIndex + idx].Name = texture.Name;
                                idx++;
                            }
                        }
                        break;
                    case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                        foreach (var item in items)
                        {
                            item.textures.Clear();
                        }
                        break;
                }
                UpdateBackgroundColor();
            }

            /// <summary>
            /// Leaves the color unchanged when the preview index is outside the texture list.
            /// </summary>
            private void UpdateBackgroundColor()
            {
                if (OutTextureNames.Count > previewTextureName && previewTextureName >= 0)
                {
                    BackgroundColor = OutTextureNames[previewTextureName].BackgroundColor;
                }
            }

            /// <summary>
            /// An index into OutTextureNames, not a name; each unit's BackgroundColor uses the same
            /// index into its own slots.
            /// </summary>
            int previewTextureName;
            [Category("View")]
            [Editor(typeof(TextureNameEditor), typeof(TextureNameEditor))]
            public int PreviewTextureName { get => previewTextureName; set { previewTextureName = value; OnPropertyChanged("PreviewTextureName"); UpdateBackgroundColor(); } }

            /// <summary>
            /// Goes through TextureInfo's string conversion; empty when the index is out of range.
            /// </summary>
            public string GetPreviewTextureName() {
                if (OutTextureNames.Count > previewTextureName && previewTextureName >= 0)
                {
                    return (string)OutTextureNames[previewTextureName];
                }
                else
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Unhooks the current texture list before replacing settings with a copy, then hooks
            /// the list held by the copy, so only that list drives
            /// OutTextureNames_CollectionChanged afterwards. The grid aspect and background color
            /// are then refreshed from the new settings.
            /// </summary>
            protected void SetSettings(AtlasSettings aSettings)
            {
                if (settings.TextureNames != null)
                {
                    settings.TextureNames.CollectionChanged -= OutTextureNames_CollectionChanged;
                }
                settings = new AtlasSettings(aSettings);
                if (settings.TextureNames != null)
                {
                    settings.TextureNames.CollectionChanged += OutTextureNames_CollectionChanged;
                }
                grid.SetAspect(settings.Aspect);
                UpdateBackgroundColor();
            }

            [Browsable(false)]
            public ObservableCollection<AtlasUnit> Items
            {
                get
                {
                    return items;
                }
                set
                {
                    items = value;
                    OnPropertyChanged("Items");
                }
            }
            /// <summary>
            /// Aspect units per grid cell, recomputed by UpdateUnitSize as AspectWidth divided by
            /// the grid width; it is reset to 1 when a repack finds no items.
            /// </summary>
            float unitSize = 1;

            /// <summary>
            /// Starts with a 1:1 aspect and a cleared grid of that size; NewProject then replaces
            /// the settings through SetSettings.
            /// </summary>
            private Atlas()
            {
                settings.Aspect = new Aspect(1, 1);
                grid.Clear(settings.Aspect.Width, settings.Aspect.Height);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Every property change also marks the atlas modified; Project listens and re-raises
            /// ProjectName so the unsaved marker appears.
            /// </summary>
            private void OnPropertyChanged( string info)
            {
                isModified = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
            }
            /// <summary>
            /// The grid gets the new aspect first, then settings.Aspect is replaced by a copy of
            /// itself; the event raised is named Aspect, not AspectWidth.
            /// </summary>
            [Category("Aspect")]
            public int AspectWidth { get => settings.Aspect.Width; set { settings.Aspect.Width = value; grid.SetAspect(settings.Aspect); settings.Aspect = new Aspect(settings.Aspect); OnPropertyChanged("Aspect"); } }
            [Category("Aspect")]
            public int AspectHeight { get => settings.Aspect.Height; set { settings.Aspect.Height = value; grid.SetAspect(settings.Aspect); settings.Aspect = new Aspect(settings.Aspect); OnPropertyChanged("Aspect"); } }

            [Browsable(false)]
            public Aspect Aspect { get => settings.Aspect;}

            [Browsable(false)]
            public float UnitSize { get => unitSize; set { unitSize = value; OnPropertyChanged("UnitSize"); OnPropertyChanged("Aspect"); } }

            [Category("Baking")]
            public int Padding { get => settings.Padding; set { settings.Padding = value; } }

            [Category("Baking")]
            public int Size { get => settings.Size; set { settings.Size = value; OnPropertyChanged("Size"); } }

            /// <summary>
            /// Atlas pixel width: Size 512 with aspect 2:1 gives 1024 wide by 512 high.
            /// </summary>
            [Browsable(false)]
            [XmlIgnore]
            public int TargetWidth { get => settings.Size * AspectWidth; }

            [Browsable(false)]
            [XmlIgnore]
            public int TargetHeight { get => settings.Size * AspectHeight; }

            [Category("Baking")]
            public OutFormat OutFormat { get => settings.Format; set => settings.Format = value; }

            [Category("Baking")]
            public string DestinationObjectName { get => settings.OutName; set { settings.OutName = value; } }

            [Editor(typeof(FolderPathEditor), typeof(FolderPathEditor))]
            [Category("Baking")]
            public string DestinationFolder
            {
                get => settings.OutPath;
                set => settings.OutPath = value;
            }

            [Category("Baking")]
            [Editor(typeof(StringCollectionEditor), typeof(StringCollectionEditor))]
            public ObservableCollection<TextureInfo> OutTextureNames { get => settings.TextureNames; set => settings.TextureNames = value; }

            /// <summary>
            /// Builds DestinationFolder\DestinationObjectName_&lt;texture
            /// name&gt;.&lt;OutFormat&gt;; null when there is no texture list or the index is past
            /// its end.
            /// </summary>
            string GetOutTextureName(int textureIndex)
            {
                
                if (OutTextureNames == null || textureIndex >= OutTextureNames.Count) return null;
                if (OutTextureNames[textureIndex].ToString() == null) return null;

                return DestinationFolder + "\\" + DestinationObjectName + "_" + (string)OutTextureNames[textureIndex] + "." + this.OutFormat;
            }

            public void DeleteItem(AtlasUnit item)
            {
                if (IsFrozen) return;
                Items.Remove(item);
            }

            /// <summary>
            /// Empties the caller's list as it deletes; while frozen it returns with the list
            /// untouched.
            /// </summary>
            public void DeleteItems(List<AtlasUnit> aItems)
            {
                if (IsFrozen) return;
                while (aItems.Count > 0)
                {
                    AtlasUnit item = aItems[0];
                    aItems.Remove(item);
                    DeleteItem(item);
                }
            }

            /// <summary>
            /// Validates the destination on the calling thread, then renders on a worker task: one
            /// full-size canvas per output texture, filled with that texture's color, with every
            /// unit drawn onto it in Items order, saved and released. Afterwards the placement XML
            /// is written and the folder opened. An early return yields an already completed task.
            /// </summary>
            public Task Bake(Action< string, float> progressCallback)
            {
                if (IsFrozen) return Task.CompletedTask;

                if (DestinationFolder == null || DestinationFolder == "")
                {
                    System.Windows.MessageBox.Show("Please set destination folder", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return Task.CompletedTask;
                }
                // CreateDirectory creates any missing parent folders and returns the folder's
                // info, also when it already exists.
                if (!System.IO.Directory.CreateDirectory(DestinationFolder).Exists)
                {
                    System.Windows.MessageBox.Show("Can't create directory", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return Task.CompletedTask;
                }

                var task = new Task(
                () =>
                {
                    int processedUnits = 0;
                    for (int t = 0; t < OutTextureNames.Count; ++t)
                    {
                        MagickImage texture = new MagickImage(ConvertColor(OutTextureNames[t].BackgroundColor), (uint)TargetWidth, (uint)TargetHeight);
                        string outName = GetOutTextureName(t);
                        if (!IsValidName(outName))
                        {
                            // A skipped texture still counts its units, so the progress fraction
                            // keeps the same scale.
                            processedUnits += items.Count;
                            texture.Dispose();
                            continue;
                        }
                        foreach (AtlasUnit it in Items)
                        {
                            // Progress is units done over textures times units: with 2 textures
                            // and 5 units, the third unit of the second texture reports 7/10 = 0.7
                            // before it is drawn.
                            progressCallback?.Invoke("Processing " + (string)OutTextureNames[t], (float)processedUnits / (OutTextureNames.Count * items.Count));
                            MapToMergedTexture(texture, it, OutTextureNames[t]);
                            processedUnits++;
                        }

                        SaveMergedTexture(texture, outName);
                        texture.Dispose();
                    }
                    WriteMergedFileInfo();
                    AtlasPackerApp.OpenDestinationFolder(DestinationFolder);
                    OnAsyncFinished?.Invoke(false);
                });
                // Raised on the calling thread before the task starts; the matching false comes
                // from the worker once the XML is written.
                OnAsyncFinished?.Invoke(true);
                task.Start();
                return task;
            }

            private void WriteMergedFileInfo()
            {
                // Written to DestinationFolder\DestinationObjectName.xml, with one object line per
                // unit between MergeObjectToAtlas tags.
                var textWriter = new System.IO.StreamWriter(DestinationFolder + "\\" + DestinationObjectName + ".xml");
                // string.Format in TransformToXml follows the current culture, so the thread's
                // culture is swapped for a copy with '.' as decimal separator before any line is
                // formatted.
                var ci = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
                ci.NumberFormat.NumberDecimalSeparator = ".";

                System.Threading.Thread.CurrentThread.CurrentCulture = ci;
                textWriter.WriteLine("<MergeObjectToAtlas>");
                foreach (AtlasUnit item in Items)
                {
                    textWriter.WriteLine(TransformToXml(item));
                }
                textWriter.WriteLine("</MergeObjectToAtlas>");
                textWriter.Close();
            }

            /// <summary>
            /// Converts a unit's cell rectangle to UV fractions of the atlas, shrunk inward by its
            /// padding. With Width 1, UnitSize 0.25 and aspect width 2 the raw width is 0.125, and
            /// padding 2 on a 1024-pixel atlas takes off twice the padding fraction, leaving about
            /// 0.1211.
            /// </summary>
            string TransformToXml(AtlasUnit item)
            {
                // Padding converted to UV units, of the atlas width for u and of its height for v:
                // padding 2 on a 1024-pixel-wide atlas gives about 0.00195.
                float halfAtlasPixel = (float)item.padding / item.atlas.TargetWidth;
                float halfAtlasPixelV = (float)item.padding / item.atlas.TargetHeight;
                // v is measured from the bottom edge: one minus the top edge (Y less padding)
                // minus the height. A unit at Y 0 with Height 1, UnitSize 0.25 and aspect height 1
                // gets v = 0.75 plus the padding fraction. Rotation is written negated, and the
                // name is escaped for use inside an attribute.
                return string.Format("  <object name=\"{0}\" scaleX=\"{1}\" scaleY=\"{2}\" u=\"{3}\" v=\"{4}\" rotation=\"{5}\" />",
                    System.Security.SecurityElement.Escape(item.ObjectName),
                    (item.Width * UnitSize / settings.Aspect.Width) - (halfAtlasPixel * 2),
                    (item.Height * UnitSize / settings.Aspect.Height) - (halfAtlasPixelV * 2),
                    (item.X * UnitSize / settings.Aspect.Width + halfAtlasPixel),
                    1 - ((item.Y * UnitSize / settings.Aspect.Height - halfAtlasPixelV) + ((item.Height * UnitSize / settings.Aspect.Height))),
                    -item.rotation);
            }

            private bool IsValidName(string desiredName)
            {
                return true;
            }

            /// <summary>
            /// Replaces any existing file and creates the folder if needed; a failure in either
            /// step shows a message box and returns without writing the image.
            /// </summary>
            private void SaveMergedTexture(MagickImage image, string inFile)
            {
                try
                {
                    if (System.IO.File.Exists(inFile))
                        System.IO.File.Delete(inFile);
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string directory = System.IO.Path.GetDirectoryName(inFile);
                if (!System.IO.Directory.Exists(directory))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(directory);
                    }
                    catch (Exception e)
                    {
                        System.Windows.MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                image.Write(inFile);
            }

            private MagickColor ConvertColor(System.Windows.Media.Color color)
            {
                // Passes the WPF color's 8-bit channels across, alpha included.
                return MagickColor.FromRgba(color.R, color.G, color.B, color.A);
            }

            /// <summary>
            /// Draws one unit's slot image onto the atlas canvas. The source is the unit's slot
            /// with this texture's name or else the atlas entry, and a missing or unreadable file
            /// becomes a solid block of the fill color. Color and alpha are resized and rotated as
            /// separate images, recombined, laid over the fill color and bled by the padding, then
            /// pasted at the unit's pixel position with color and alpha composited separately.
            /// </summary>
            private void MapToMergedTexture( MagickImage image, AtlasUnit item, TextureInfo tInfo)
            {
                if (image == null)
                    return;
                MagickImage targetTexture = new MagickImage();
                var texInfo = item.GetTexture(tInfo.Name);
                if (texInfo == null)
                    texInfo = tInfo;
                // Sized from AtlasPixelSize while rotation is still set, so it already has the
                // rotated dimensions that the resized and rotated texture ends up with.
                MagickImage background = new MagickImage(ConvertColor(texInfo.BackgroundColor), (uint)item.AtlasPixelSize.X, (uint)item.AtlasPixelSize.Y);
                IMagickImage<byte> alpha = null;
                if (!System.IO.File.Exists(texInfo.Path))
                {
                    targetTexture.Dispose();
                    targetTexture = background;
                    // The fill's own alpha becomes the mask, so a transparent fill color leaves
                    // the unit's area transparent.
                    alpha = background.Clone();
                }
                else
                {
                    try
                    {
                        targetTexture.Read(texInfo.Path);
                    }
                    catch (MagickException)
                    {
                        // A file Magick.NET can't read is baked as a missing file is.
                        targetTexture.Dispose();
                        targetTexture = background;
                    }
                    alpha = targetTexture.Clone();
                }

                alpha.Alpha(AlphaAction.Extract);
                // With rotation forced to 0, AtlasPixelSize gives the unrotated size to resize to
                // before rotating. A unit stored 2 cells wide and 1 high, rotated 90, at 128
                // pixels per cell, is resized to 256x128 and rotated to 128x256, matching
                // background. The field is restored after compositing.
                var itemRotation = item.rotation;
                item.rotation = 0;
                // Resize texture to fit atlas dimensions
                MagickGeometry geometry = new MagickGeometry((uint)item.AtlasPixelSize.X, (uint)item.AtlasPixelSize.Y);
                geometry.IgnoreAspectRatio = true;
                // The mask was already extracted, so the color image is resized and rotated with
                // alpha off, and CopyAlpha then puts the separately resized and rotated mask back.
                targetTexture.HasAlpha = false;
                targetTexture.Resize(geometry);
                alpha.Resize(geometry);
                targetTexture.Rotate(itemRotation);
                alpha.Rotate(itemRotation);
                targetTexture.Composite(alpha, CompositeOperator.CopyAlpha);
                var textureWithAlpha = targetTexture;
                // ComposeWithBackground returns a new image, so the one it was built from is
                // released right after.
                targetTexture = ComposeWithBackground(targetTexture, texInfo, background);
                textureWithAlpha.Dispose();
                AddPadding(item, targetTexture);
                // Cell position to pixels: X 3, UnitSize 0.25, TargetWidth 1024 and aspect width 2
                // give 3*0.25*1024/2 = 384; the int casts below drop any fraction.
                PointD atlas_pos = new PointD(item.X * UnitSize * TargetWidth / settings.Aspect.Width, item.Y * UnitSize * TargetHeight / settings.Aspect.Height);
                alpha.Dispose();
                alpha = targetTexture.Clone();
                alpha.Alpha(AlphaAction.Extract);
                // The canvas's alpha is handled as a separate grayscale image: the unit's mask is
                // laid Over it at the same spot and copied back, while the unit's color goes in
                // with alpha off and replaces the canvas color in that rectangle.
                IMagickImage<byte> alphaChannel = image.Clone();
                alphaChannel.Alpha(AlphaAction.Extract);
                targetTexture.HasAlpha = false;
                image.Composite(targetTexture, (int)atlas_pos.X, (int)atlas_pos.Y, CompositeOperator.Over);
                alphaChannel.Composite(alpha, (int)atlas_pos.X, (int)atlas_pos.Y, CompositeOperator.Over);
                image.Composite(alphaChannel, CompositeOperator.CopyAlpha);
                item.rotation = itemRotation;
                // Every image made for this unit is released. When background stood in for a
                // missing file it was released above, and a second Dispose does nothing.
                targetTexture.Dispose();
                background.Dispose();
                alpha.Dispose();
                alphaChannel.Dispose();
            }

            /// <summary>
            /// Bleeds the edges outward by Padding pixels: for each i from 1, a copy of the
            /// original shrunk by 2i pixels in each dimension is drawn at (i, i). With Padding 2 on
            /// 128x128, a 126x126 copy lands at (1,1) and a 124x124 copy at (2,2), so the outer
            /// rings hold stretched edge pixels. The image keeps its size, and Padding 0 leaves it
            /// unchanged.
            /// </summary>
            private static void AddPadding(AtlasUnit item, MagickImage targetTexture)
            {
                IMagickImage<byte> boardCopy = targetTexture.Clone();
                for (int i = 1; i <= item.Padding; i++)
                {
                    IMagickImage<byte> bleedShrinked = boardCopy.Clone();
                    MagickGeometry geometry = new MagickGeometry(0, 0, (uint)(targetTexture.Width - (i * 2)), (uint)(targetTexture.Height - (i * 2)));
                    geometry.IgnoreAspectRatio = true;
                    bleedShrinked.Resize(geometry);
                    targetTexture.Composite(bleedShrinked, i, i);
                    bleedShrinked.Dispose();
                }
                boardCopy.Dispose();
            }

            /// <summary>
            /// Returns a new image the caller owns: the texture's colors laid Over the fill color,
            /// with the texture's own alpha copied back, so pixels the texture leaves transparent
            /// take the fill color's RGB while staying transparent.
            /// </summary>
            private MagickImage ComposeWithBackground(MagickImage targetTexture, TextureInfo textureInfo, MagickImage background)
            {
                IMagickImage<byte> source = targetTexture.Clone();

                source.Alpha(AlphaAction.Off);
                source.Composite(background, CompositeOperator.Atop);
                source.Composite(targetTexture, CompositeOperator.Over);
                source.Composite(targetTexture, CompositeOperator.CopyAlpha);

                var composed = new MagickImage(source);
                source.Dispose();
                return composed;
            }

            /// <summary>
            /// IsDirty always reads true, so outside a repack this returns the last item in Items,
            /// or null when there are none; while frozen it returns the unit stored by the last
            /// call.
            /// </summary>
            public AtlasUnit GetMinimalUnit()
            {
                if (IsFrozen) return minimalUnit;
                if (!IsDirty) return minimalUnit;
                minimalUnit = null;
                if (Items.Count > 0)
                {
                    minimalUnit = Items.Last();
                }
                else
                {
                    minimalUnit = null;
                }
                return minimalUnit;
            }

            /// <summary>
            /// Width in cells of that unit, or 1 when there are no items.
            /// </summary>
            [Browsable(false)]
            public int MinimalElementWidth
            {
                get
                {
                    var u = GetMinimalUnit();
                    if (u != null)
                        return u.Width;
                    return 1;
                }
            }

            [XmlIgnore]
            [Browsable(false)]
            public bool IsDirty { get => true; }

            AtlasUnit minimalUnit;
            /// <summary>
            /// One-cluster packing that neither freezes nor refills the grid; the public
            /// synchronous Repack reaches it, since a single argument selects this overload over
            /// the one with an optional callback.
            /// </summary>
            private void Repack(ItemsCluster cluster)
            {
                List<ItemsCluster> clusters = new List<ItemsCluster>();
                clusters.Add(cluster);
                Repack(clusters);
            }
            /// <summary>
            /// Freezes the atlas, refreshes the grid from Items and the aspect, packs and
            /// unfreezes; a call while frozen returns at once. In the async path this runs on the
            /// worker task.
            /// </summary>
            private void Repack(ItemsCluster cluster, Action<string, float> callback = null)
            {
                if (IsFrozen)
                    return;
                m_IsFrozen = true;
                grid.Fill(items, AspectWidth, AspectHeight);
                Repack(new List<ItemsCluster>() { cluster }, callback);
                m_IsFrozen = false;
            }

            /// <summary>
            /// With no items UnitSize is reset to 1 and Grid.Pack is not called. Unit positions are
            /// only read back from the grid afterwards, by UpdateItemsPositionFromGrid in the
            /// callers.
            /// </summary>
            private void Repack(List<ItemsCluster> clusters, Action<string, float> callback = null)
            {
                IsModified = false;
                if (items.Count == 0)
                {
                    UnitSize = 1;
                    return;
                }
                grid.Pack(null, clusters, SortMode.BySizeAndName, false, callback);
                IsModified = true;
            }

            /// <summary>
            /// Synchronous repack of targetItems into a width by height cluster, after which
            /// positions and UnitSize are taken from the grid.
            /// </summary>
            public void Repack(IList<AtlasUnit> targetItems, int width, int height, SortMode SortMode = SortMode.BySizeAndName, bool InverseSort = false, bool UseUniformDistribution = true, SizeAlignMode SizeAlignMode= SizeAlignMode.Default)
            {
                Repack(new ItemsCluster(targetItems, width, height, this, SortMode, InverseSort, UseUniformDistribution, SizeAlignMode));
                UpdateItemsPositionFromGrid(grid);
            }

            /// <summary>
            /// async void, so the caller cannot await it. Packing runs on a worker, and the code
            /// after the await resumes on the caller's synchronization context when there is one,
            /// so positions are written there. OnAsyncFinished(false) is raised by the worker and
            /// again here.
            /// </summary>
            public async void RepackAsync(Action<string, float> callback, IList<AtlasUnit> targetItems, int width, int height, SortMode SortMode = SortMode.BySizeAndName, bool InverseSort = false, bool UseUniformDistribution = false, SizeAlignMode SizeAlignMode= SizeAlignMode.Default)
            {
                if (IsFrozen) return;
                await RepackAsync_Internal(callback, targetItems, width, height, SortMode, InverseSort, UseUniformDistribution, SizeAlignMode);
                UpdateItemsPositionFromGrid(grid);
                OnAsyncFinished.Invoke(false);
            }

            /// <summary>
            /// A negative coordinate marks a unit the grid did not place, and that unit keeps its
            /// old position; UnitSize is then recomputed from the grid width.
            /// </summary>
            private void UpdateItemsPositionFromGrid(Grid grid)
            {
                foreach (AtlasUnit item in items)
                {
                    Vector2D pos = grid.GetPosition(item);
                    if (pos.X >= 0 && pos.Y >= 0)
                    {
                        item.X = pos.X;
                        item.Y = pos.Y;
                    }
                }
                UpdateUnitSize();
            }

            /// <summary>
            /// Raises OnAsyncFinished(true) on the calling thread before starting the task; the
            /// task raises false itself after packing.
            /// </summary>
            private Task RepackAsync_Internal(Action<string, float> callback, IList<AtlasUnit> targetItems, int width, int height, SortMode SortMode = SortMode.BySizeAndName, bool InverseSort = false, bool UseUniformDistribution = false, SizeAlignMode SizeAlignMode= SizeAlignMode.Default)
            {
                var task = new Task(() =>
                {
                    Repack(new ItemsCluster(targetItems, width, height, this, SortMode, InverseSort, UseUniformDistribution, SizeAlignMode, callback), callback);
                    OnAsyncFinished?.Invoke(false);
                });
                OnAsyncFinished?.Invoke(true);
                task.Start();
                return task;
            }

            private void AlignPositionToGrid(int gridSize)
            {
                foreach (AtlasUnit item in Items)
                {
                    Align(item, gridSize);
                }
            }

            public void Align(AtlasUnit item)
            {
                Align(item, (float)Math.Round(1f / UnitSize));
            }

            /// <summary>
            /// Rounds X and Y to the nearest whole cell and marks the atlas modified.
            /// </summary>
            private void Align(AtlasUnit item, float gridSize)
            {
                item.Y = (float)Math.Round(item.Y);
                item.X = (float)Math.Round(item.X);
                IsModified = true;
            }

            /// <summary>
            /// An item already in Items only gets its atlas reference set to this atlas, which is
            /// how LoadProject reattaches deserialized units; a new item is appended to Items and
            /// to the grid.
            /// </summary>
            private void Add(AtlasUnit item, bool normalizeSize)
            {
                if (items.Contains(item))
                {
                    item.atlas = this;
                    return;
                }

                if (item == null) return;
                Items.Add(item);
                grid.Add(item);
            }

            /// <summary>
            /// The grid is filled from the existing items before the new unit is added, so the
            /// placement read back from it accounts for them; the new unit takes the atlas padding.
            /// </summary>
            public AtlasUnit NewItem()
            {
                AtlasUnit ret = new AtlasUnit(this);
                ret.Padding = Padding;
                grid.Fill(items, AspectWidth, AspectHeight);
                Add(ret, true);
                UpdateItemsPositionFromGrid(grid);
                return ret;
            }

            /// <summary>
            /// Makes units from image files, one file per texture slot: with 2 output textures and
            /// 3 files, the first unit takes files 1 and 2, and the second takes file 3 plus a
            /// default entry for its second slot. Any unsupported file, or an empty texture list,
            /// returns an empty list with nothing added. Each unit is named after its first slot's
            /// file.
            /// </summary>
            public List<AtlasUnit> NewItem(string[] fileNames)
            {
                var ret = new List<AtlasUnit>();
                foreach (var name in fileNames) {
                    if (!AtlasPackerApp.IsSupportedImage(name))
                        return ret;
                }
                int i = 0;
                if (OutTextureNames.Count == 0) { return ret; }
                grid.Fill(items, AspectWidth, AspectHeight);
                while (i < fileNames.Length)
                {
                    AtlasUnit unit = new AtlasUnit(this);
                    unit.Padding = Padding;
                    // Drops the default slots the constructor added, so this loop fills every slot
                    // in order.
                    unit.textures.Clear();
                    for (int t = 0; t < OutTextureNames.Count; ++t)
                    {
                        if (i < fileNames.Length)
                        {
                            unit.TexturesSet.Add(new TextureInfo((string)OutTextureNames[t], fileNames[i]));
                        }
                        else
                        {
                            unit.TexturesSet.Add(new TextureInfo(OutTextureNames[t]));
                        }
                        i++;
                        unit.ObjectName = System.IO.Path.GetFileNameWithoutExtension(unit.textures.First().Path);
                    }
                    Add(unit, true);
                    ret.Add(unit);
                }
                UpdateItemsPositionFromGrid(grid);
                return ret;
            }

            public List<InterfaceMenuOption> GetMenuOptions()
            {
                var ret = new List<InterfaceMenuOption>();
                // Only these four are offered here. ExecuteCommand also accepts CMD_REPACK, which
                // repacks through the dialog, and CMD_PACK_SELECTED, which does nothing.
                ret.Add(new InterfaceMenuOption("Create new item", AppCommands.CMD_NEW_ITEM, @"/AtlasPacker;component/Resources/Images/Buttons/icons8-add-image-52.png"));
                ret.Add(new InterfaceMenuOption("Import textures", AppCommands.CMD_IMPORT, @"/AtlasPacker;component/Resources/Images/Buttons/icons8-import-52.png"));
                ret.Add(new InterfaceMenuOption("Increase grid size", AppCommands.CMD_INCREASE, @"/AtlasPacker;component/Resources/Images/Buttons/increase_grid.png"));
                ret.Add(new InterfaceMenuOption("Decrease grid size", AppCommands.CMD_DECREASE, @"/AtlasPacker;component/Resources/Images/Buttons/decrease_grid.png"));
                return ret;
            }

            public void ExecuteCommand(uint commandIdx)
            {
                switch (commandIdx)
                {
                    default:
                        return;
                    case AppCommands.CMD_REPACK:
                        // Repacking goes through the app's project, which asks for layout options
                        // in a dialog first.
                        AtlasPackerApp.project.RepackAsync(items, AtlasPackerApp.Callback);
                        break;
                    case AppCommands.CMD_DECREASE:
                        DecreaseGridSize();
                        break;
                    case AppCommands.CMD_INCREASE:
                        IncreaseGridSize();
                        break;
                    case AppCommands.CMD_NEW_ITEM:
                        NewItem();
                        break;
                    case AppCommands.CMD_IMPORT:
                        if (Project.CurrentProject != null)
                            Project.CurrentProject.ImportFromFiles();
                        break;
                    case AppCommands.CMD_PACK_SELECTED:
                        break;
                }
            }

            /// <summary>
            /// Changes the grid's column count and rescales every unit through UnitSize.
            /// </summary>
            private void IncreaseGridSize()
            {
                grid.IncreaseSize();
                UpdateUnitSize();
            }

            private void DecreaseGridSize()
            {
                grid.DecreaseSize();
                UpdateUnitSize();
            }
            
            /// <summary>
            /// Aspect width over grid columns: 8 columns with aspect width 2 give 0.25. Setting
            /// UnitSize also raises Aspect, so unit pixel sizes are read again.
            /// </summary>
            private void UpdateUnitSize()
            {
                UnitSize = 1f / grid.Width * settings.Aspect.Width;
            }

            
            /// <summary>
            /// Holds the one current atlas in a static field, names it for display, and saves or
            /// loads it with XmlSerializer; units write and read themselves through
            /// IXmlSerializable.
            /// </summary>
            public class Project : INotifyPropertyChanged
            {
                /// <summary>
                /// Replaced by NewProject and LoadProject; SaveProject writes whatever this holds.
                /// </summary>
                private static Project currentProject;
                string projectPath;

                public string ProjectPath { get => projectPath; }
                /// <summary>
                /// File name, full path in brackets, and '*' while unsaved; before the first save
                /// the path is null, giving "New Atlas []".
                /// </summary>
                public string ProjectName
                {
                    get
                    {
                        string unsaved = atlas.isModified ? "*" : "";
                        var n = System.IO.Path.GetFileName(projectPath);
                        if (n == null)
                            n = "New Atlas";
                        return n + " [" + projectPath + "]" + unsaved;
                    }
                }
                protected Project() { }
                protected Atlas atlas;

                public static Project CurrentProject { get => currentProject; }

                public static Project NewProject()
                {
                    return NewProject(AtlasSettings.DefaultSettings());
                }

                /// <summary>
                /// Settings are applied after the atlas is attached, and the modified flag is
                /// cleared last because SetSettings can raise property changes that mark the atlas
                /// modified.
                /// </summary>
                public static Project NewProject( AtlasSettings settings)
                {
                    currentProject = new Project();
                    currentProject.Atlas = new Atlas();
                    currentProject.Atlas.SetSettings(settings);
                    currentProject.Atlas.isModified = false;
                    return currentProject;
                }

                /// <summary>
                /// Writes CurrentProject, deleting any existing file first; the path and the
                /// unmodified state are recorded only after the write completes.
                /// </summary>
                public static void SaveProject(string path)
                {
                    if (!System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)).Exists)
                    {
                        return;
                    }
                    if (System.IO.File.Exists(path))
                        System.IO.File.Delete(path);
                    XmlSerializer serializer = new XmlSerializer(typeof(Project));
                    System.IO.TextWriter writer = new System.IO.StreamWriter(path);
                    serializer.Serialize(writer, currentProject);
                    writer.Close();
                    currentProject.projectPath = path;
                    currentProject.atlas.isModified = false;
                }

                /// <summary>
                /// Returns null for a missing file; on a parse error the message is shown and the
                /// previous CurrentProject comes back. After loading, each unit is passed to Add,
                /// which finds it already in Items and sets its atlas reference; SetSettings then
                /// hooks the texture list and sets the grid aspect, and the modified flag is
                /// cleared last.
                /// </summary>
                public static Project LoadProject(string path)
                {
                    if (!System.IO.File.Exists(path))
                    {
                        return null;
                    }
                    XmlSerializer deserializer = new XmlSerializer(typeof(Project), "");
                    var reader = new System.IO.FileStream(path, System.IO.FileMode.Open);
                    try
                    {
                        currentProject = (Project)deserializer.Deserialize(reader);
                    }catch(Exception e)
                    {
                        // A file that is not a project leaves CurrentProject unchanged, and the
                        // error is shown.
                        reader.Close();
                        System.Windows.MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return currentProject;
                    }
                    reader.Close();
                    Atlas loadedAtlas = currentProject.atlas;
                    foreach( AtlasUnit item in loadedAtlas.items)
                    {
                        currentProject.atlas.Add(item, false);
                    }
                    currentProject.projectPath = path;
                    currentProject.atlas.SetSettings(loadedAtlas.settings);
                    currentProject.atlas.isModified = false;
                    return currentProject;
                }

                /// <summary>
                /// Repacks every unit across the full aspect with default options and no dialog.
                /// </summary>
                public void RepackAsync( Action< string, float> callback)
                {
                    atlas.RepackAsync(callback, atlas.items, atlas.AspectWidth, atlas.AspectHeight, SortMode.BySizeAndName, false, false, SizeAlignMode.Default);
                }

                /// <summary>
                /// A null or empty source returns at once; otherwise a GroupAndArrangeDialog
                /// supplies columns, rows and sort options, and cancelling it does nothing.
                /// </summary>
                public void RepackAsync(IList<AtlasUnit> source, Action<string, float> callback)
                {
                    if (source == null) return;
                    if (source.Count == 0)
                    {
                        return;
                    }
                    GroupAndArrangeDialog gd = new GroupAndArrangeDialog(source);
                    if (gd.ShowDialog() == true)
                    {
                        if (atlas != null && source != null)
                        {
                            atlas.RepackAsync(callback, source, gd.Cols, gd.Rows, gd.SortMode, gd.InverseOrder, gd.UseUniformDistribution, gd.SizeAlignMode);
                        } 
                    }
                }

                public Atlas Atlas
                {
                    get
                    {
                        return atlas;
                    }
                    // Moves the change subscription from the old atlas to the new one, so any
                    // atlas property change refreshes ProjectName.
                    set
                    {
                        if (atlas != null)
                            atlas.PropertyChanged -= Atlas_PropertyChanged;
                        atlas = value;
                        if (atlas != null)
                            atlas.PropertyChanged += Atlas_PropertyChanged;
                        OnPropertyChanged("Atlas");
                    }
                }

                private void Atlas_PropertyChanged(object sender, PropertyChangedEventArgs e)
                {
                    OnPropertyChanged("ProjectName");
                }

                public bool IsModified { get => atlas.isModified; }
                public event PropertyChangedEventHandler PropertyChanged;
                private void OnPropertyChanged(string info)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
                }

                /// <summary>
                /// Returns the units created, or an empty list when there is no atlas, the dialog
                /// is cancelled or NewItem rejects the files.
                /// </summary>
                public IList<AtlasUnit> ImportFromFiles()
                {
                    var ret = new List<AtlasUnit>();
                    if (atlas == null)
                    {
                        return ret;
                    }
                    
                    Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
                    fileDialog.Multiselect = true;
                    fileDialog.Filter = "Image Files|*.png; *.bmp; *.jpg; *.tga; *.tiff; *.jpeg;";
                    if (fileDialog.ShowDialog() == true)
                    {
                        ret = Atlas.NewItem(fileDialog.FileNames);
                    }
                    return ret;
                }

                public void LoadPreset(string path)
                {

                }

                public void SavePreset(string path)
                {

                }

                public AtlasSettings GetCurrentPreset()
                {
                    return AtlasSettings.DefaultSettings();
                }
            }
        }
    }
}
