/*
 * Appends timestamped lines to a log file beside the executing assembly; the startup code and the
 * form use it to record progress and errors.
 */
using System;
using System.IO;
using System.Reflection;

namespace VALRORIOMessageUI
{
    static class Fonction
    {
        private static readonly string LogPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VALRORIOMessageUI.log");
        
        public static void LOG(string LogString)
        {
            // Any failure while writing is ignored, so logging never throws into the caller.
            try
            {
                string logEntry = string.Format("{0:yyyy-MM-dd HH:mm}  {1}", DateTime.Now, LogString);

                using (StreamWriter sw = File.AppendText(LogPath))
                {
                    sw.WriteLine(logEntry);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
