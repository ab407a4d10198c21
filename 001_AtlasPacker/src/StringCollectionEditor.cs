using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace AtlasPacker
{
    /// <summary>
    /// Edits the output texture names as text, one a line, applied when the box loses focus.
    /// </summary>
    public class StringCollectionEditor : ITypeEditor
    {
        public FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            var textures = (ObservableCollection<TextureInfo>)propertyItem.Value;
            var text = new TextBox { AcceptsReturn = true, Text = string.Join(Environment.NewLine, textures) };
            text.LostFocus += (sender, e) => Apply(textures, text.Text);
            return text;
        }

        /// <summary>
        /// Changes the collection one entry at a time, so that the atlas's Remove, Replace and Add
        /// handlers keep every item's textures in step: dropped names are removed, a changed name
        /// is replaced in place, and new lines are added at the end.
        /// </summary>
        private static void Apply(ObservableCollection<TextureInfo> textures, string text)
        {
            var names = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(name => name.Trim()).Where(name => name.Length > 0).ToList();
            while (textures.Count > names.Count)
            {
                int dropped = textures.ToList().FindIndex(texture => !names.Contains(texture.Name));
                textures.RemoveAt(dropped < 0 ? textures.Count - 1 : dropped);
            }
            for (int i = 0; i < names.Count; i++)
            {
                if (i == textures.Count)
                    textures.Add(new TextureInfo(names[i], ""));
                else if (textures[i].Name != names[i])
                    textures[i] = new TextureInfo(textures[i]) { Name = names[i] };
            }
        }
    }
}
