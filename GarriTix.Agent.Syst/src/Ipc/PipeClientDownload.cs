/*
 * Sends download requests to another process over a named pipe and turns failed replies into
 * exceptions. Each public method builds one request record and sends it through the shared
 * PipeClient via RoundTripAsync. When the reply's Ok flag is false, the method throws
 * InvalidOperationException. The JSON variant also checks the reply type before returning its
 * text.
 */
using Microsoft.Extensions.Logging;
using GarriTix.Agent.Shared.Ipc;

namespace GarriTix.Agent.Syst.Ipc;

public class PipeClientDownload
{
    private readonly ILogger<PipeClientDownload> _log;
    private readonly PipeClient _pipeclient;

    public PipeClientDownload (ILogger<PipeClientDownload> log, PipeClient pipeclient)
    {
        _log = log;
        _pipeclient = pipeclient;
    }

    public async Task RequestDownloadComplexAsync(string url, string outputPath, string expectedHashHex, CancellationToken ct)
    {
        _log.LogInformation("[RequestDownloadComplexAsync] Downloading {url} to {outputPath} with expected hash {expectedHash}", url, outputPath, expectedHashHex);

        // The expected hash travels inside the request; this method never reads the file, so any
        // hash check happens on the receiving side and shows up here only as Ok or Error.
        var resp = await RoundTripAsync(new DownloadComplexRequest(url, outputPath, expectedHashHex), ct);
        // Refresh catches InvalidOperationException specifically, so keeping this exception type
        // decides which status message the user sees.
        if (!resp.Ok) throw new InvalidOperationException($"Download failed: {url} - {resp.Error}");
    }

    public async Task RequestDownloadSimpleAsync(string url, string outputPath, CancellationToken ct)
    {
        _log.LogInformation("[RequestDownloadSimpleAsync] Downloading {url} to {outputPath}", url, outputPath);

        var resp = await RoundTripAsync(new DownloadSimpleRequest(url, outputPath), ct);
        if (!resp.Ok) throw new InvalidOperationException($"Download failed: {url} - {resp.Error}");
    }

    public async Task<string> RequestDownloadJsonAsync(string url, CancellationToken ct)
    {

        var resp = await RoundTripAsync(new DownloadJsonRequest(url), ct);
        if (!resp.Ok) throw new InvalidOperationException($"Download failed: {url} - {resp.Error}");
        // Ok is checked first, so a failed reply reports its Error text; only a successful reply
        // of the wrong type reaches this check.
        if (resp is not DownloadJsonResponse dl) throw new InvalidOperationException($"Unexpected response: {resp.Kind}");
        return dl.Json;
    }

    /// <summary>
    /// All requests go to the fixed pipe name "GarriTixPipe.Agent.Download".
    /// </summary>
    private Task<ServerResponse> RoundTripAsync(ServerRequest req, CancellationToken ct)
    {
        return _pipeclient.RoundTripAsync("GarriTixPipe.Agent.Download", req, ct);
    }

}
