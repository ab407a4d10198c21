using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AtlasPacker
{
    /// <summary>
    /// One line of a context menu: its text, the command id given back to ExecuteCommand, and its
    /// icon.
    /// </summary>
    public class InterfaceMenuOption
    {
        public string menuLine;
        public uint commandIdx;
        public ImageSource icon;

        /// <summary>
        /// iconPath is a pack path such as "/AtlasPacker;component/Resources/Images/Buttons/x.png".
        /// </summary>
        public InterfaceMenuOption(string menuLine, uint commandIdx, string iconPath)
        {
            this.menuLine = menuLine;
            this.commandIdx = commandIdx;
            icon = new BitmapImage(new Uri("pack://application:,,," + iconPath));
        }
    }
}
