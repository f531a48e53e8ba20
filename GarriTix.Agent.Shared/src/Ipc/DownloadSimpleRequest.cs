/*
 * ServerRequest that carries a URL and an output path and is tagged with its own type name.
 */
namespace GarriTix.Agent.Shared.Ipc;

public sealed record DownloadSimpleRequest(string Url, string OutputPath) : ServerRequest("DownloadSimpleRequest");
