/*
 * Launches the given program, then kills this process; if launching throws, the error is swallowed
 * and this process keeps running.
 */
using System.Windows.Forms;
using System.Diagnostics;

namespace PJT_C_U.Classes
{
    internal static class Common
    {
        public static void RestartApp(string fileName, string argument)
        {
            try
            {
                Process.Start(fileName, argument);
                Process.GetCurrentProcess().Kill();
            }
            catch
            { }

        }
    }
}
