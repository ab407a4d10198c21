using System.Collections.Generic;
using System.Windows;

namespace AtlasPacker
{
    /// <summary>
    /// A selectable object lists its menu options and runs one by command id.
    /// </summary>
    internal interface ISelectionInterface
    {
        List<InterfaceMenuOption> GetMenuOptions();

        void ExecuteCommand(uint commandIdx);
    }
}
