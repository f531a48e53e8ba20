/*
 * Terminates every other running process with this executable's file name, and with the same full
 * path when that path is known, so only the calling instance keeps running.
 */
using System.Diagnostics;
using System.IO;

namespace GarriTix.Agent.UI.Helpers;

public sealed class Kill
{
  public static void EnsureSingleInstanceByKillingOthers()
  {
    var current = Process.GetCurrentProcess();
    var exePathProc = Environment.ProcessPath;
    var procName = Path.GetFileNameWithoutExtension(exePathProc);

    foreach (var p in Process.GetProcessesByName(procName))
    {
      try
      {
        if (p.Id == current.Id) continue; // ne tue pas l'instance actuelle

        // Si tu connais le chemin attendu, vérifie-le (optionnel)

        if (!string.IsNullOrEmpty(exePathProc))
        {
          if (!string.Equals(p.MainModule?.FileName, exePathProc, StringComparison.OrdinalIgnoreCase))
            continue;
        }

        // Killing the whole tree also ends child processes started by the other instance.
        p.Kill(entireProcessTree: true);
      }
      catch
      {
      }
    }
  }
}
