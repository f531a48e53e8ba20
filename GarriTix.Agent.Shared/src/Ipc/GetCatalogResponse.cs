/*
 * Reply listing software manifests. The constructor fixes Ok at true and replaces a null
 * collection with an empty list.
 */
using System.Collections.Generic;
using GarriTix.Agent.Shared.Models;

namespace GarriTix.Agent.Shared.Ipc;

public sealed record GetCatalogResponse : ServerResponse
{
    public GetCatalogResponse(ICollection<SoftwareManifest> Softwares) : base(nameof(GetCatalogResponse), true)
    {
        this.Softwares = Softwares ?? new List<SoftwareManifest>();
    }

    public ICollection<SoftwareManifest> Softwares { get; init; }

    /// <summary>
    /// Enables positional patterns such as response is GetCatalogResponse(var list).
    /// </summary>
    public void Deconstruct(out ICollection<SoftwareManifest> Softwares)
    {
        Softwares = this.Softwares;
    }
}
