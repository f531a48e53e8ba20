/*
 * Holds agent settings and install paths as a record whose positional properties share names with
 * Global's live fields.
 */
namespace GarriTix.Agent.Shared.Models
{
	/// <summary>
	/// Variables stockées en mémoire
	/// </summary>
	public sealed record VariablesManifest(
		// Paramètres dynamiques
		int PolicyMode,
		int DesktopShortcut,
		int StartMenuShortcut,
		string DownloadBaseUrl,
		string ManifestUrl,
		int RefreshDelayMinutes,
		string DefaultDeployment,
		bool LicenseActive,
		// Chemins installation
		string DataPath,
		string ProgramPath,
		string PublicDesktop,
		string StartMenu
	)
	{
		/// <summary>
		/// Every value starts zero, empty or false, not Global's defaults.
		/// </summary>
		public VariablesManifest() : this(0, 0, 0, "", "", 0, "", false, "", "", "", "") { }
	}

}
