/*
 * Appends timestamped messages to Install.Log in the application's startup folder, with each entry
 * framed by a dashed separator line and a trailing blank line.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Configuration.Install;

namespace InstallDataBase
{
    public class Log
    {
        static string LOGFILE = Application.StartupPath + @"\Install.Log";
        public static void Write(String message)
        {
            StreamWriter sw;
            // Opens an existing log in append mode, so entries from earlier runs are kept.
            if (File.Exists(LOGFILE))
                sw = new StreamWriter(LOGFILE, true);
            else
                sw = File.CreateText(LOGFILE);


            sw.WriteLine("-----------------------------------");
            sw.WriteLine("[" + DateTime.Now.ToString() + "] ");
            sw.WriteLine(message);
            sw.WriteLine("");
            sw.Close();
        }
    }
}
