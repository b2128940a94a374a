/*
 * Needs hostname, port and file name, and shows usage and stops with fewer. A fourth argument is
 * optional and defaults to an empty string.
 */
using System;
using System.Windows.Forms;

namespace PJT_C_U
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                MessageBox.Show("PJT_C_U.exe hostname port fileName [argument]");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain(args[0], args[1].To<int>(), args[2], args.Length > 3 ? args[3] : ""));
        }
    }
}
