/*
 * Appends each message, stamped with the local time to the minute, to a log file next to the
 * running assembly; any error while writing is caught and ignored.
 */
using System;
using System.IO;
using System.Reflection;

namespace ProcessReader
{
	internal static class Fonction
	{
		// Fichier de log dans le meme dossier que l'exe
		private static readonly string LogPath = Path.Combine(
			Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
			"IxsaRio.log");
		// LOG File ------------------------------------------------------------------------------------
		public static void LOG(string LogString){
			try {
				// Entries written within the same minute get the same timestamp.
				string line = string.Format("{0:yyyy-MM-dd HH:mm}  {1}", DateTime.Now, LogString);
				// AppendText creates the file if it is missing.
				using (StreamWriter w = File.AppendText(LogPath))
				{
					w.WriteLine(line);
				}
			}
			catch (Exception) { }
		}
	} 
}
