/*
 * Request that names the software to uninstall by Slug and is tagged with its type name.
 */
namespace GarriTix.Agent.Shared.Ipc;

public sealed record UninstallRequest(string Slug) : ServerRequest(nameof(UninstallRequest));
