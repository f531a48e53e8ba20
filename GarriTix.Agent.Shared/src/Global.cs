/*
 * Holds process-wide settings as static fields. Most configurable values sit beside a Default
 * counterpart, and the machine-wide data, public desktop and Start menu folders are resolved once,
 * when the class is first used.
 */
using System;
using System.IO;

namespace GarriTix.Agent.Shared
{
	public static class Global
	{
		public const string APPNAMEAGENT = "GarriTix Agent";
		public static int PolicyMode;
		public static int DesktopShortcut;
		public static int StartMenuShortcut;
		public static bool LicenseActive;
		/// <summary>
		/// Resolves to the common application data folder plus GarriTix\Agent. The folder is read
		/// once at type initialization, so later environment changes are not seen.
		/// </summary>
		public static string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarriTix", "Agent");
		public const string ProgramPath = @"C:\Program Files\GarriTix\Agent";
		public static int DefaultPolicyMode = 0;
		public static int DefaultDesktopShortcut = 1;
		public static int DefaultStartMenuShortcut = 1;
		public static string DefaultManifestUrl = "https://api.appcatalog.example/v1/GarriTix-SoftwareList.json";
		public static string ManifestUrl = "";
		public static string DefaultDownloadBaseUrl = "https://api.appcatalog.example";
		public static string DownloadBaseUrl = "";
		public static string PublicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
		public static string StartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs");
		public static int DefaultRefreshDelayMinutes = 60;
		/// <summary>
		/// Static initializers run in text order, so DefaultRefreshDelayMinutes already holds 60
		/// here and this field starts at 60. Placed above it, this field would start at 0.
		/// </summary>
		public static int RefreshDelayMinutes = DefaultRefreshDelayMinutes;
		public static string DefaultDefaultDeployment = "AVAILABLE";
		public static string DefaultDeployment = "";
	}
}
