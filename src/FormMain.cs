/*
 * Shows a small fixed dialog that, once on screen, checks the server for changed files and
 * downloads them on a pool thread. Progress events from the transfer update the label and bar.
 * When the work ends, or throws, it calls Common.RestartApp with the stored file name and
 * argument, then closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using PJT_C_U.Classes;

namespace PJT_C_U
{
    public partial class FormMain : Form
    {
        private readonly string _hostname;
        private readonly int _port;
        private readonly string _fileName;
        private readonly string _argument;

        public FormMain(string hostname, int port, string fileName, string argument)
        {
            InitializeComponent();

            this._hostname = hostname;
            this._port = port;
            this._fileName = fileName;
            this._argument = argument;
        }

        /// <summary>
        /// async void because it is an event handler. The await keeps the UI thread free during the
        /// transfer. A thrown exception only shows its message, so the restart and Close still
        /// follow.
        /// </summary>
        private async void FormMain_Shown(object sender, EventArgs e)
        {
            UpdateFile updateFile = new UpdateFile(this._hostname, this._port);
            updateFile.FileTransferProgressChanged += UpdateFile_FileTransferProgressChanged;

            try
            {
                await Task.Run(() =>
                {
                    if (updateFile.CheckFile())
                        updateFile.DownloadUpdateFile();
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            Common.RestartApp(this._fileName, this._argument);
            this.Close();
        }

        private void UpdateFile_FileTransferProgressChanged(object sender, FileTransferProgressChangedEventArgs e)
        {
            // The event is raised on the worker thread, so BeginInvoke posts the update to the UI
            // thread without blocking the transfer.
            this.BeginInvoke((MethodInvoker)delegate
            {
                label1.Text = string.Format("{0} ({1}/{2})", e.CurrentFileName, e.CurrentFilePosition, e.TotalFileCount);
                progressBar1.Value = e.ProgressPercentage;
            });
        }
    }
}
