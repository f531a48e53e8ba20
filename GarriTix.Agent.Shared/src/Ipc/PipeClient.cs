/*
 * Sends one request over a local named pipe and waits for one reply. Each RoundTripAsync call
 * opens a new client stream, connects, writes the request through Framing and then reads one
 * ServerResponse back using the same JSON options. Connect, write and read failures are logged and
 * rethrown to the caller, and the stream is disposed on every exit path.
 */
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace GarriTix.Agent.Shared.Ipc;

public class PipeClient
{
    private readonly ILogger<PipeClient> _log;
    private readonly JsonSerializerOptions _jsonOptions;

    public PipeClient(ILogger<PipeClient> log)
    {
        _log = log;
        _jsonOptions = CreateJsonOptions();
    }

    /// <summary>
    /// PipeServer builds identical options, and both ends must register the same converter for the
    /// framed JSON to round-trip.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new Framing.IpcPolymorphicConverter() }
    };

    public JsonSerializerOptions JsonOptions => _jsonOptions;

    /// <summary>
    /// Sends a ServerRequest to the named pipe and waits for a ServerResponse.
    /// Supports framed JSON protocol (length-prefix + polymorphic JSON).
    /// </summary>
    /// <param name="pipeName">IPC pipe name (e.g. "GarriTixPipe.Agent.Download")</param>
    /// <param name="req">Request object to send</param>
    /// <param name="ct">CancellationToken</param>
    /// <returns>The received ServerResponse</returns>
    public async Task<ServerResponse> RoundTripAsync(string pipeName, ServerRequest req, CancellationToken ct)
    {
        _log.LogInformation("[RoundTripAsync] Connect pipe {pipe} - Request {kind}", pipeName, req.Kind);

        // The server name "." means the local machine. Identification lets the server identify the
        // caller but not impersonate it.
        await using var client = new NamedPipeClientStream(
            serverName: ".",
            pipeName: pipeName,
            direction: PipeDirection.InOut,
            options: PipeOptions.Asynchronous,
            impersonationLevel: TokenImpersonationLevel.Identification);

        try
        {
            // If no server instance accepts within 3000 ms, ConnectAsync throws TimeoutException,
            // which is caught below.
            await client.ConnectAsync(timeout: 3000,ct);
            await Framing.WriteAsync(client, req, ct, _jsonOptions);
            var resp = await Framing.ReadAsync<ServerResponse>(client, ct, _jsonOptions);
            // A null from ReadAsync becomes an exception, so callers never receive null.
            if (resp is null)
                throw new InvalidDataException("IPC returned null ServerResponse.");
            return resp;
        }
        catch (TimeoutException ex)
        {
            _log.LogError(ex,"[RoundTripAsync] IPC timeout (Network Service not started ?)");
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[RoundTripAsync] IPC error");
            throw;
        }
    }
}
