/*
 * Starts GTK, shows the main window and runs the event loop until the application quits; any
 * exception escaping the loop is written to a crash log file instead.
 */
namespace PritaRel.ConfigDescEditor
{
    using System;
    using Gtk;
    using System.IO;
    using Tools;

    internal class MainClass
    {
        public static void Main(string[] args)
        {
            try
            {
                Application.Init();
                MainWindow win = new MainWindow();
                win.Show();
                Application.Run();
            }
            catch (Exception ex)
            {
                // silent crash detect
                string logFile = @"Crash_" + DateTime.Now.ToString().Replace(' ', '_') + @".log";
                // Characters the platform forbids in file names become underscores, so the
                // timestamped log name can be created.
                foreach (char c in Path.GetInvalidFileNameChars()) logFile = logFile.Replace(c, '_');
                File.WriteAllText(logFile, Utils.ExceptionToString(ex));

                // GTK message will not work here: exiting from GTK is unsafe
            }
        }
    }
}
