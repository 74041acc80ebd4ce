/*
 * Builds the open and save file dialogs once and lets callers choose between two fixed setups.
 * Both setups open single `.bin` files (or all files) and restore the working directory after the
 * dialog closes. They differ only in the save dialog's title and filter.
 */
namespace RendaTia
{
    using System.Text;
    using System.IO;
    using System.Windows.Forms;

    public class FileDialog
    {
        public OpenFileDialog  Open;
        public SaveFileDialog  Save;
        public FileDialog()
        {
            Open = new OpenFileDialog();
            Save = new SaveFileDialog();
        }

        /// <summary>
        /// Sets Chinese literal titles for both dialogs. The save dialog offers only `*.exe` files,
        /// unlike the `.bin` filter used by ConfigMultiLange.
        /// </summary>
        public void ConfigChinese()
        {
            Open.Title = @"选择打开文件";
            Open.Filter = @"bin files (*.bin)|*.bin|All files (*.*)|*.*";
            Open.FilterIndex = 1;
            Open.Multiselect = false;
            Open.RestoreDirectory = true;

            /*Save File Dialog*/
            Save.Title = @"保存文件";
            Save.Filter = @"应用程序|*.exe";
            Save.FilterIndex = 1;
            Save.RestoreDirectory = true;
        }

        /// <summary>
        /// Same open-dialog setup as ConfigChinese. The save title is looked up with
        /// Language.GetString under a resource key, passing the Chinese title as the second
        /// argument. Saving uses the `.bin` filter.
        /// </summary>
        public void ConfigMultiLange()
        {
            Open.Title = @"选择打开文件";
            Open.Filter = @"bin files (*.bin)|*.bin|All files (*.*)|*.*";
            Open.FilterIndex = 1;
            Open.Multiselect = false;
            Open.RestoreDirectory = true;

            /*Save File Dialog*/
            Save.Title = Language.GetString("FormMainLite_SaveFileDialog_Title",@"保存文件");
            Save.Filter = @"bin files (*.bin)|*.bin|All files (*.*)|*.*";
            Save.FilterIndex = 1;
            Save.RestoreDirectory = true;
        }
    }
}
