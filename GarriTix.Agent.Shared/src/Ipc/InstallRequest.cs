/*
 * Request that names the software to install by Slug and is tagged with its type name.
 */
namespace GarriTix.Agent.Shared.Ipc;

public sealed record InstallRequest(string Slug) : ServerRequest(nameof(InstallRequest));
