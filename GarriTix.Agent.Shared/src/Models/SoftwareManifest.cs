/*
 * Describes one software entry of the catalog JSON, binding each property to a JSON key of the
 * same PascalCase name. Alongside the catalog data it carries the current install status, install
 * version and deployment. String and list properties start as empty values rather than null, so a
 * key absent from the JSON leaves "" or an empty list. Absent numeric or bool keys leave 0 or
 * false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GarriTix.Agent.Shared.Models
{
	/// <summary>
	/// SoftwareList.json : propriétés logiciel + statut installé local
	/// </summary>
	public sealed class SoftwareManifest
	{
		// ================================
		// Données (JSON) — PascalCase aligné
		// ================================

		[JsonPropertyName("Slug")]
		public string Slug { get; set; } = "";

		[JsonPropertyName("IsVisible")]
		public bool IsVisible { get; set; }

		[JsonPropertyName("Name")]
		public string Name { get; set; } = "";

		[JsonPropertyName("Publisher")]
		public string Publisher { get; set; } = "";

		[JsonPropertyName("Description")]
		public string Description { get; set; } = "";

		[JsonPropertyName("LogoSVG")]
		public string LogoSVG { get; set; } = "";

		[JsonPropertyName("LogoPNG")]
		public string LogoPNG { get; set; } = "";

		[JsonPropertyName("Language")]
		public string Language { get; set; } = "";

		[JsonPropertyName("ReleaseDate")]
		public string ReleaseDate { get; set; } = "";

		[JsonPropertyName("TargetVersion")]
		public string TargetVersion { get; set; } = "";

		[JsonPropertyName("Architecture")]
		public string Architecture { get; set; } = "";

		[JsonPropertyName("PackageVersion")]
		public string PackageVersion { get; set; } = "";

		[JsonPropertyName("DiskSpaceMoNeeded")]
		public int DiskSpaceMoNeeded { get; set; }

		[JsonPropertyName("RamMoNeeded")]
		public int RamMoNeeded { get; set; }

		/// <summary>
		/// When the key is present, System.Text.Json assigns a new list and replaces this one. The
		/// initial empty list only survives when the key is absent.
		/// </summary>
		[JsonPropertyName("Dependencies")]
		public List<string> Dependencies { get; set; } = new List<string>();

		/// <summary>
		/// Held as an int, so the JSON value must fit in 2,147,483,647 or deserialization throws.
		/// </summary>
		[JsonPropertyName("DownloadFileSize")]
		public int DownloadFileSize { get; set; }

		[JsonPropertyName("DownloadUrl")]
		public string DownloadUrl { get; set; } = "";

		[JsonPropertyName("DownloadFileName")]
		public string DownloadFileName { get; set; } = "";

		[JsonPropertyName("DownloadFileHashFull")]
		public string DownloadFileHashFull { get; set; } = "";

		[JsonPropertyName("DownloadFileHash100k")]
		public string DownloadFileHash100k { get; set; } = "";

		[JsonPropertyName("InstallScriptUrl")]
		public string InstallScriptUrl { get; set; } = "";

		[JsonPropertyName("DetectionType")]
		public int DetectionType { get; set; }

		[JsonPropertyName("DetectionDisplayName")]
		public string DetectionDisplayName { get; set; } = "";

		[JsonPropertyName("DefaultParamInstall")]
		public string DefaultParamInstall { get; set; } = "";

		[JsonPropertyName("DefaultParamUninstall")]
		public string DefaultParamUninstall { get; set; } = "";

		/// <summary>
		/// Carries the same JsonPropertyName attribute as the catalog fields, so it is serialized
		/// and read back along with them.
		/// </summary>
		[JsonPropertyName("CurrentInstallStatus")]
		public string CurrentInstallStatus { get; set; } = "";

		[JsonPropertyName("CurrentInstallVersion")]
		public string CurrentInstallVersion { get; set; } = "";

		[JsonPropertyName("Deployment")]
		public string Deployment { get; set; } = "";
	}
}
