/*
 * ServerResponse that holds a JSON string; every instance passes the fixed base arguments true and
 * null.
 */
namespace GarriTix.Agent.Shared.Ipc;

public sealed record DownloadJsonResponse(string Json): ServerResponse("DownloadJsonResponse",true,null);
