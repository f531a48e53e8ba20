/*
 * Carries a URL, an output path and an expected hex hash as a ServerRequest tagged with its own
 * type name.
 */
namespace GarriTix.Agent.Shared.Ipc;

public sealed record DownloadComplexRequest( string Url, string OutputPath, string ExpectedHashHex    ) : ServerRequest("DownloadComplexRequest");
