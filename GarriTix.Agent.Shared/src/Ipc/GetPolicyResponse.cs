/*
 * Reply carrying a VariablesManifest. Ok is fixed at true, and a null Config becomes a new default
 * VariablesManifest.
 */
using GarriTix.Agent.Shared.Models;

namespace GarriTix.Agent.Shared.Ipc;

public sealed record GetPolicyResponse : ServerResponse
{
    public GetPolicyResponse(VariablesManifest Config) : base(nameof(GetPolicyResponse), true)
    {
        this.Config = Config ?? new VariablesManifest();
    }

    public VariablesManifest Config { get; init; }

    /// <summary>
    /// Enables positional patterns such as response is GetPolicyResponse(var cfg).
    /// </summary>
    public void Deconstruct(out VariablesManifest Config)
    {
        Config = this.Config;
    }
}
