/*
 * Holds a texture's channel name, image path and fill color in a form that views can bind to. Each
 * setter stores the value and raises PropertyChanged with that property's name, even when the new
 * value equals the old one. There are three constructors: an empty one, a copy of another
 * instance, and one taking name and path. The name-and-path constructor leaves the color at its
 * default of all channels zero.
 */
using System.ComponentModel;
using Color = System.Windows.Media.Color;

namespace AtlasPacker
{
    /// <summary>
    /// One output channel's texture: its channel name, its image file and its fill color.
    /// </summary>
    public class TextureInfo : INotifyPropertyChanged
    {
        private string name;
        private string path;
        private Color backgroundColor;

        public TextureInfo()
        {
        }

        /// <summary>
        /// The copy reads the fields directly, so it raises no PropertyChanged, and the source's
        /// event handlers are not carried over.
        /// </summary>
        public TextureInfo(TextureInfo source)
        {
            name = source.name;
            path = source.path;
            backgroundColor = source.backgroundColor;
        }

        public TextureInfo(string name, string path)
        {
            this.name = name;
            this.path = path;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get => name; set { name = value; OnPropertyChanged("Name"); } }
        public string Path { get => path; set { path = value; OnPropertyChanged("Path"); } }
        public Color BackgroundColor { get => backgroundColor; set { backgroundColor = value; OnPropertyChanged("BackgroundColor"); } }

        /// <summary>
        /// Both the cast to string and ToString give Name, which is null for an instance built with
        /// the empty constructor until Name is set.
        /// </summary>
        public static explicit operator string(TextureInfo info)
        {
            return info.Name;
        }

        public override string ToString()
        {
            return Name;
        }

        private void OnPropertyChanged(string property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
