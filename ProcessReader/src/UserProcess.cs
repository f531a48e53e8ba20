using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ProcessReader
{
	class UserProcess
	{
		static int Main(string[] args)
		{
		
			string resultFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "IxsaRio.result");
			
			Fonction.LOG("Start : UserProcess.exe " + string.Join(" ", args));

			if (args.Length > 0)
			{

/*
	1 => Processus non trouvé
	2 => No Window Title
	3 => Fenetre visible trouvee
	4 => Exception ou Erreur inconnue

*/
				Fonction.LOG("Analysing Process...");
				string analyse = "";
			
				// One digit per name, in argument order, so the result string has exactly as many
				// digits as arguments.
				foreach (string arg in args)
				{
					string res = "";
					
					// Récupère le résultat du traitement
					try
					{
						// Recherche des procesus demandé
						Process[] Procs = Process.GetProcessesByName(arg);

						if (Procs.Length == 0)
						{
							res = "1";
							Fonction.LOG("No process found for : " + arg);
						}
						else
						{
							bool isWinOK = false;
							// Every instance is scanned, so one visible window among several
							// processes gives 3.
							foreach (Process proc in Procs)
							{
								// Recupere le titre de la fenetre
								if (!string.IsNullOrEmpty(proc.MainWindowTitle))
								{
									isWinOK = true;
									Fonction.LOG(string.Format("Process visible found : {0}.exe ({1}) [PID:{2}]",proc.ProcessName, proc.MainWindowTitle, proc.Id));
								}
							}
							if (!isWinOK)
							{
								res = "2";
							}
							else
							{
								res = "3";
							}
						}
					}
					catch
					{
						res = "4";
						Fonction.LOG("Error : During Analyse " + arg);
					}
					Fonction.LOG("Temp Analyse : " + res);
					analyse += res;
				}
				// Inscription de la reponse dans le result file
				Fonction.LOG("Analyse : " + analyse);
				// Overwrites the previous result rather than appending.
				File.WriteAllText(resultFile, analyse);
				return 0;
			}

			Fonction.LOG("No arguments");
			// Exit code and file content are both 80, outside the single-digit statuses.
			File.WriteAllText(resultFile, "80");
			return 80;
		}
	}
}
