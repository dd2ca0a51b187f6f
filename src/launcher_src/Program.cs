using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace PrilaTix
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            string exePath = Application.ExecutablePath;
            if (File.Exists(exePath + ".pending"))
            {
                File.Delete(exePath + ".old");
                File.Move(exePath, exePath + ".old");
                File.Move(exePath + ".pending", exePath);
                Process.Start(exePath);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }
}
