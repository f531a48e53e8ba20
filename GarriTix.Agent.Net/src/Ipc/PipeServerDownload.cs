/*
 * Serves file and JSON download requests over a named pipe, opened through PipeServer with the
 * SystemOnly audience. Each client request is matched by type to a Downloader call. File targets
 * are first confined to Global.DataPath. Every outcome, including an exception, ends with one
 * framed response written back on the same stream.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using GarriTix.Agent.Net.Services;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Ipc;

namespace GarriTix.Agent.Net.Ipc;

public class PipeServerDownload
{
    private readonly ILogger<PipeServerDownload> _log;
    private readonly Downloader _downloader;
    private readonly PipeServer _pipeserver;

    public PipeServerDownload(
        ILogger<PipeServerDownload> log,
        Downloader downloader,
        PipeServer pipeserver
    )
    {
        _log = log;
        _downloader = downloader;
        _pipeserver = pipeserver;
    }

    /// <summary>
    /// Returns PipeServer's loop task, with HandleDownloadClientAsync as the handler for each
    /// request, which may arrive as null.
    /// </summary>
    public Task StartDownloadAsync(string pipeName, CancellationToken ct)
        => _pipeserver.RunLoopAsync(pipeName, HandleDownloadClientAsync, PipeServer.PipeAudience.SystemOnly, ct);

    private async Task HandleDownloadClientAsync(NamedPipeServerStream s, ServerRequest? req, CancellationToken ct)
    {
        _log.LogInformation("[HandleDownloadClientAsync] Processing request {kind}", req?.Kind ?? "null");
        object response;

        try
        {
            // A null request or an unmatched type falls to default and gets a failure ack instead
            // of throwing.
            switch (req)
            {
                case DownloadComplexRequest complex:
                    // The output path is checked before downloading, so a path outside the data
                    // folder throws and no download starts.
                    await _downloader.DownloadComplexAsync(
                        complex.Url,
                        InsideDataPath(complex.OutputPath),
                        complex.ExpectedHashHex,
                        ct
                    );
                    response = new AckResponse(true);
                    break;

                case DownloadSimpleRequest download:
                    await _downloader.DownloadSimpleAsync(
                        download.Url,
                        InsideDataPath(download.OutputPath),
                        ct
                    );
                    response = new AckResponse(true);
                    break;

                case DownloadJsonRequest json:
                    response = new DownloadJsonResponse(await _downloader.DownloadJsonAsync(
                        json.Url, ct
                    ));
                    break;

                default:
                    response = new AckResponse(false, "Unknown request");
                    break;
            }
        }
        catch (Exception ex)
        {
            // The exception becomes a failure AckResponse carrying its message, so the error is
            // written back to the client rather than propagated.
            _log.LogError("[HandleDownloadClientAsync] Error while processing request : {ex}", ex.Message);
            response = new AckResponse(false, ex.Message);
        }

        _log.LogInformation("[HandleDownloadClientAsync] Sending JSON response");
        await Framing.WriteAsync(s, response, ct);
    }

    // Files are only written inside the agent's data folder.
    private static string InsideDataPath(string path)
    {
        // The appended separator stops sibling folders from matching: with root "C:\Agent\data\",
        // the path "C:\Agent\data2\x" fails the prefix test.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Global.DataPath)) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments and makes relative paths absolute against the current
        // directory, not DataPath, so "data\..\x" is checked as its real location.
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new UnauthorizedAccessException($"Output path outside {Global.DataPath}: {path}");
        return full;
    }
}
