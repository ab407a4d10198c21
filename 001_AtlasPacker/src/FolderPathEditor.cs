namespace AtlasPacker
{
    /// <summary>
    /// A path editor whose "..." button picks a folder.
    /// </summary>
    public class FolderPathEditor : Forms.PathEditor
    {
        protected override void OpenEditor()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = Value;
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    Value = dialog.SelectedPath;
            }
        }
    }
}
