/*
 * Starts the updater's Windows Forms message loop on a splash form, and provides a logger that
 * stamps each message with the local time, prints it to the console and appends it to updater.log
 * beside the executable.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ApplePro.Updater
{
    public static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterSplashForm());
        }

        public static void Log(string message)
        {
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + message;
            Console.WriteLine(line);
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.log");
                File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
