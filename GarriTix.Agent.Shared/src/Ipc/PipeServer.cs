using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace GarriTix.Agent.Shared.Ipc;

public class PipeServer
{
    private readonly ILogger<PipeServer> _log;

    private readonly JsonSerializerOptions _jsonOptions = CreateJsonOptions();

    public PipeServer(ILogger<PipeServer> log)
    {
        _log = log;
    }

    public JsonSerializerOptions JsonOptions => _jsonOptions;

    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new Framing.IpcPolymorphicConverter() }
    };

    /// <summary>
    /// Builds a new pipe instance whose ACL grants the current user full control and the system
    /// account read/write.
    /// </summary>
    public NamedPipeServerStream CreateServer(string PipeName, PipeAudience audience)
    {
        // Pipe ACLs exist only on Windows; elsewhere the same pipe is created without them.
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        _log.LogInformation("[CreateServer] {pipe} - Creating pipe security rules (audience={audience})", PipeName, audience);
        var pipeSecurity = new PipeSecurity();

        var currentUserSid = WindowsIdentity.GetCurrent().User;
        if (currentUserSid is not null)
            pipeSecurity.AddAccessRule(
                new PipeAccessRule(currentUserSid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));

        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite,System.Security.AccessControl.AccessControlType.Allow));

        // Interactive users get read/write only for the AuthenticatedUsers audience; SystemOnly
        // leaves them out.
        if(audience is PipeAudience.AuthenticatedUsers)
            pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),PipeAccessRights.ReadWrite,System.Security.AccessControl.AccessControlType.Allow));

        // Network logons are denied outright, and the deny entry takes precedence over the allow
        // entries above.
        pipeSecurity.AddAccessRule(
          new PipeAccessRule(
              new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
              PipeAccessRights.FullControl,
              System.Security.AccessControl.AccessControlType.Deny)
        );


        // MaxAllowedServerInstances lets a new instance be created per client while earlier ones
        // are still being served.
        var server = NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity,
            inheritability: HandleInheritability.None);
        return server;
    }

    /// <summary>
    /// Main loop of the IPC server.
    /// Handles incoming client connections and processes requests and responses
    /// using the framed JSON protocol (length prefix + polymorphic JSON).
    /// 
    /// The server runs continuously until the provided <paramref name="ct"/> token
    /// is cancelled (e.g., during service shutdown or deinitialisation).
    /// </summary>
    /// <param name="pipeName">Name of the Named Pipe used for communication (e.g. "GarriTixPipe.Agent.Download").</param>
    /// <param name="audience">AuthenticatedUsers for all - SystemOnly for service only</param>
    /// <param name="handleClientAsync">
    /// Callback invoked for each client connection.
    /// The function may read <see cref="ServerRequest"/> objects from the client and
    /// send <see cref="ServerResponse"/> objects back through the framed protocol.
    /// </param>
    /// <param name="ct">
    /// Cancellation token used to stop the server loop.
    /// When cancelled, the server terminates listening and exits gracefully.
    /// </param>
    public async Task RunLoopAsync(string pipeName, Func<NamedPipeServerStream, ServerRequest, CancellationToken, Task> handleClientAsync, PipeAudience audience, CancellationToken ct)
    {
        _log.LogInformation("[RunLoopAsync] {pipe} - PipeServer started", pipeName);
        var handlers = new List<Task>();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A fresh instance is created before each wait, because a connected instance is
                // handed off to its handler and disposed there.
                var server = CreateServer(pipeName, audience);
                try
                {
                    _log.LogInformation("[RunLoopAsync] {pipe} - Waiting for connection…", pipeName);
                    await server.WaitForConnectionAsync(ct);
                    _log.LogInformation("[RunLoopAsync] {pipe} - Client connected", pipeName);
                    // The handler runs on its own task so the loop returns at once to accept the
                    // next client; CancellationToken.None keeps an already accepted client from
                    // being dropped before it starts.
                    handlers.Add(Task.Run(async () =>
                    {
                        try
                        {
                            // 1) Read a framed JSON request
                            _log.LogInformation("[RunLoopAsync] {pipe} - Reading JSON request", pipeName);
                            // Exactly one request is read per connection; the handler is
                            // responsible for writing any reply.
                            var request = await Framing.ReadAsync<ServerRequest>(server, ct, _jsonOptions);

                            // 2) Process request and get response
                            await handleClientAsync(server, request, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            // normal shutdown / client disconnect
                        }
                        catch (Exception ex)
                        {
                            _log.LogError(ex, "[RunLoopAsync] {pipe} - Error while handling client", pipeName);
                            // Tries to report the failure to the client as an AckResponse; if the
                            // pipe is already broken, that write failure is ignored.
                            try
                            {
                                await Framing.WriteAsync(server, new AckResponse(false, ex.Message), ct, _jsonOptions);
                                return;
                            }
                            catch { return; }
                        }
                        finally
                        {
                            // Disconnect can throw when the client has already gone, so it is
                            // guarded and the instance is still disposed.
                            try { server.Disconnect(); } catch { }
                            server.Dispose();
                        }
                    }, CancellationToken.None));
                    // Drops finished handler tasks so the list does not grow with every
                    // connection.
                    handlers.RemoveAll(t => t.IsCompleted);

                }
                catch (OperationCanceledException)
                {
                    // Cancellation while waiting leaves this instance without a handler, so it is
                    // disposed here before leaving the loop.
                    server.Dispose();
                    break;
                }
                catch (Exception ex)
                {
                    // Other accept failures are logged and the loop continues with a new instance.
                    _log.LogWarning(ex, "[RunLoopAsync] {pipe} - Error pipe accept", pipeName);
                    try { server.Dispose(); } catch { }
                }
            }
        }
        finally
        {
            // Shutdown waits for in-flight handlers to finish; their exceptions are ignored.
            try { await Task.WhenAll(handlers); } catch { }
            _log.LogInformation("[RunLoopAsync] {pipe} - PipeServer stopped.", pipeName);
        }
    }

    public enum PipeAudience
    {
        AuthenticatedUsers,
        SystemOnly
    }
}
