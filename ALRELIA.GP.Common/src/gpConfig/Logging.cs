/*
 * Appends one timestamped line per call to a daily file named "GP_" plus the day as yyyyMMdd plus
 * ".log". That name is put straight after the Log_Folder text. The folder is created when missing.
 * Any failure, including a missing setting, is swallowed. LogException writes the exception's full
 * text through the same path.
 */
using System;
using System.IO;

namespace ALRELIA.GP.gpConfig
{
    /// <summary>
    /// The program's log: one file a day in the Log_Folder setting.
    /// </summary>
    public static class Logging
    {
        private static readonly object _lock = new object();

        public static void LogMessage(string message)
        {
            try
            {
                // Log_Folder needs a trailing separator: "logs/" gives "logs/GP_….log", but "logs"
                // gives "logsGP_….log".
                string path = Settings.Log_Folder + "GP_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
                string folder = Path.GetDirectoryName(path);
                // Serializes appends within the process, so lines from two threads never
                // interleave.
                lock (_lock)
                {
                    if (!String.IsNullOrEmpty(folder))
                        Directory.CreateDirectory(folder);
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                // logging must never break the caller
            }
        }

        public static void LogException(Exception ex)
        {
            LogMessage("EXCEPTION: " + ex);
        }
    }
}
