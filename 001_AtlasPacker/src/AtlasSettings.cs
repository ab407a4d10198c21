using System.Collections.ObjectModel;
using System.Linq;

namespace AtlasPacker
{
    /// <summary>
    /// The settings of one atlas, kept as presets in ProgramSettings.
    /// </summary>
    public struct AtlasSettings
    {
        private ObservableCollection<TextureInfo> textureNames;

        public Aspect Aspect;
        public int Padding;
        public int Size;
        public OutFormat Format;
        public string OutName;
        public string OutPath;

        /// <summary>
        /// A deep copy: the aspect and the texture entries are new objects.
        /// </summary>
        public AtlasSettings(AtlasSettings source)
        {
            textureNames = new ObservableCollection<TextureInfo>(source.TextureNames.Select(texture => new TextureInfo(texture)));
            Aspect = source.Aspect == null ? null : new Aspect(source.Aspect);
            Padding = source.Padding;
            Size = source.Size;
            Format = source.Format;
            OutName = source.OutName;
            OutPath = source.OutPath;
        }

        /// <summary>
        /// Never null: XmlSerializer sets Atlas.PreviewTextureName, which counts these, before it
        /// reaches OutTextureNames when a project is loaded.
        /// </summary>
        public ObservableCollection<TextureInfo> TextureNames
        {
            get
            {
                if (textureNames == null)
                    textureNames = new ObservableCollection<TextureInfo>();
                return textureNames;
            }
            set => textureNames = value;
        }

        public static AtlasSettings DefaultSettings()
        {
            var settings = new AtlasSettings();
            settings.Aspect = new Aspect(1, 1);
            settings.Size = 1024;
            settings.Padding = 0;
            settings.Format = OutFormat.png;
            settings.OutName = "atlas";
            settings.OutPath = "";
            settings.TextureNames.Add(new TextureInfo("albedo", ""));
            return settings;
        }

        public override string ToString()
        {
            string aspect = Aspect == null ? "" : Aspect.Width + ":" + Aspect.Height;
            return OutName + " " + Size + " " + aspect + " (" + string.Join(", ", TextureNames) + ")";
        }
    }
}
