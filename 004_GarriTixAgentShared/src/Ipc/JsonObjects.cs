using GarriTix.Agent.Shared.Models;

namespace GarriTix.Agent.Shared.Ipc
{
	#region Download

	/// <summary>
	/// Requête de téléchargement avec suivi de progression.
	/// - ReqID Identifiant unique pour le suivi de la progression de téléchargement
	/// - SourceUrl URL de téléchargement
	/// - DestinationFile Fichier de destination local
	/// - Authorization Token d'autorisation
	/// </summary>
	public sealed record DownloadComplexRequest(
		string ReqID,
		string SourceUrl,
		string DestinationFile,
		string Authorization
	) : ServerRequest(nameof(DownloadComplexRequest));

	/// <summary>
	/// Copie d'un fichier simple.
	/// - SourceFile Fichier source
	/// - DestinationFile Fichier de destination locale
	/// </summary>
	public sealed record DownloadSimpleRequest(
		string SourceFile,
		string DestinationFile
	) : ServerRequest(nameof(DownloadSimpleRequest));

#nullable enable
	/// <summary>
	/// Demande d'un fichier JSON
	/// </summary>
	public sealed record DownloadJsonRequest(
		string SourceUrl,
		string Authorization) : ServerRequest(nameof(DownloadJsonRequest));

	/// <summary>
	/// Réponse à une demande de fichier JSON
	/// - Code code de la reponse
	/// - Response Le resultat de la requete
	/// </summary>
	public sealed record DownloadJsonResponse(int Code, SoftwareManifest? Response = null) : ServerRequest(nameof(DownloadJsonResponse));

#nullable disable
	#endregion
}
