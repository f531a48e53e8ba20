/*
 * ServerRequest that carries only a URL and is tagged with its own type name.
 */
namespace GarriTix.Agent.Shared.Ipc;

public sealed record DownloadJsonRequest(string Url): ServerRequest("DownloadJsonRequest");
