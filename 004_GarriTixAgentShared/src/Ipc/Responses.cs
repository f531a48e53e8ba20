using System.Collections.Generic;
using GarriTix.Agent.Shared.Models;

namespace GarriTix.Agent.Shared.Ipc
{
	// ============================================
	// Requêtes Helper → Service
	// ============================================

	/// <summary>
	/// Récupère le catalogue du service.
	/// </summary>
	public sealed record GetCatalogRequest() : ServerRequest(nameof(GetCatalogResponse));

	/// <summary> Demande d'installation d'un logiciel. </summary>
	public sealed record InstallRequest(string Slug) : ServerRequest(nameof(AckResponse));

	/// <summary> Demande de désinstallation d'un logiciel. </summary>
	public sealed record UninstallRequest(string Slug) : ServerRequest(nameof(AckResponse));

	/// <summary>
	/// Le helper s'abonne au flux de progression d'un logiciel spécifique.
	/// </summary>
	public sealed record SubscribeStatusRequest(string Slug) : ServerRequest(nameof(AckResponse));

	/// <summary> Lit la politique courante. </summary>
	public sealed record GetPolicyRequest() : ServerRequest(nameof(GetPolicyResponse));

	// ============================================
	// Réponses Service → Helper
	// ============================================

	/// <summary> Acquittement générique. </summary>
	public sealed record AckResponse(bool Ok, string? Error = null) : ServerRequest(nameof(AckResponse));

	/// <summary> Le catalogue complet. </summary>
	public sealed record GetCatalogResponse(List<SoftwareManifest> Items) : ServerRequest(nameof(GetCatalogResponse));

	/// <summary> Politique machine courante. </summary>
	public sealed record GetPolicyResponse(VariablesManifest Policy) : ServerRequest(nameof(GetPolicyResponse));

	// ============================================
	// Événements Service → Helper
	// ============================================

	/// <summary>
	/// Progression push du service → helper.
	/// </summary>
	public sealed record StatusEvent(
		string Slug,
		int Code,
		string? Message = null,
		int? Progress = null
	) : ServerRequest(nameof(StatusEvent));

}
