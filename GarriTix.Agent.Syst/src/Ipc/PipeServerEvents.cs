/*
 * Tracks the latest status event for each (Type, Target) pair that is still loading, and pushes
 * events to clients connected on an events pipe. A client subscribes with a
 * SubscribeStatusRequest, receives the stored loading events, and its pipe is then held open by
 * reading until the client closes it. ReportAsync updates the store and writes each event to every
 * connected subscriber, while BroadcastLoadingSnapshotAsync resends the whole store. Every frame
 * goes through WriteAsync and its single semaphore, so writes are serialized across all pipes.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO.Pipes;
using GarriTix.Agent.Shared.Ipc;

namespace GarriTix.Agent.Syst.Ipc;


public class PipeServerEvents
{
    private readonly ILogger<PipeServerEvents> _log;
    private readonly PipeServer _pipeserver;
    /// <summary>
    /// Keyed by ids from _nextId; entries leave on disconnect or on a failed write.
    /// </summary>
    private readonly ConcurrentDictionary<int, NamedPipeServerStream> _subscribers = new();
    /// <summary>
    /// A null Target is stored under an empty string, so null and empty targets share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<(string Type, string Target), StatusEvent> _lastByKey = new();
    private int _nextId;
    /// <summary>
    /// One write at a time, so a replay and a broadcast never interleave their frames on a pipe.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public PipeServerEvents(ILogger<PipeServerEvents> log, PipeServer pipeserver)
    {
        _log = log;
        _pipeserver = pipeserver;
    }

    public Task StartEventsAsync(string pipeName, CancellationToken ct)
        => _pipeserver.RunLoopAsync(pipeName, HandleEventsClientAsync, PipeServer.PipeAudience.AuthenticatedUsers, ct);

    private async Task HandleEventsClientAsync(NamedPipeServerStream s, ServerRequest req, CancellationToken ct)
    {
        if (req is not SubscribeStatusRequest)
        {
            _log.LogWarning("[HandleEventsClientAsync] Unexpected request kind: {kind}", req?.Kind ?? "null");
            return;
        }

        // Interlocked gives concurrent connections distinct ids.
        var id = Interlocked.Increment(ref _nextId);
        if (!_subscribers.TryAdd(id, s))
        {
            _log.LogError("[HandleEventsClientAsync] Could not register subscriber {id} (duplicate id?)", id);
            return;
        }
        _log.LogInformation("[HandleEventsClientAsync] client subscribed [{id}]", id);

        // Send the snapshot to this new subscriber.
        try
        {
            // Registering before copying the store means an event reported in between is not
            // missed, though it can arrive both live and in the replay.
            var snapshot = _lastByKey.Values.ToArray();

            foreach (var evt in snapshot)
            {
                if (!s.IsConnected)
                    break;

                await WriteAsync(s, evt, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* bye */ }
        catch (IOException) { /* bye */ }
        catch (ObjectDisposedException) { /* bye */ }

        // Keep the pipe alive until the client disconnects.
        _log.LogInformation("[HandleEventsClientAsync] HoldUntilDisconnect : Hold...");
        // Replay errors are swallowed above, so the read loop is what detects a gone client.
        try
        {
            var buf = new byte[1];
            while (!ct.IsCancellationRequested)
            {
                // Any bytes the client sends are discarded; a zero-byte read means end of stream.
                var read = await s.ReadAsync(buf, 0, 1, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break; // client closed its handle
                }
            }
        }
        catch (OperationCanceledException) { /* agent stopping */ }
        catch (IOException) { /* client vanished */ }
        finally
        {
            // Runs on cancellation too; the stream is not disposed here.
            _subscribers.TryRemove(id, out _);
            _log.LogInformation("[HandleEventsClientAsync] client disconnected [{id}]", id);
        }
    }

    public async Task BroadcastLoadingSnapshotAsync(CancellationToken ct)
    {
        var snapshot = _lastByKey.Values.ToArray();

        foreach (var kvp in _subscribers.ToArray())
        {
            int id = kvp.Key;
            NamedPipeServerStream s = kvp.Value;

            if (!s.IsConnected)
            {
                _subscribers.TryRemove(id, out _);
                continue;
            }

            try
            {
                foreach (var evt in snapshot)
                {
                    if (!s.IsConnected)
                        break;

                    await WriteAsync(s, evt, ct).ConfigureAwait(false);
                }
            }
            catch
            {
                _subscribers.TryRemove(id, out _);
                try { s.Dispose(); } catch { }
            }
        }
    }

    private async Task WriteAsync(NamedPipeServerStream s, StatusEvent evt, CancellationToken ct)
    {
        // If cancelled while waiting, the lock was never taken, so the finally below is never
        // reached and no extra release happens.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try { await Framing.WriteAsync(s, evt, ct, _pipeserver.JsonOptions).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
    }

    public async Task ReportAsync(StatusEvent evt, CancellationToken ct)
    {
        // For example, a loading event ("Download", null) is stored at ("Download", ""), and a
        // later non-loading event with the same key removes it.
        var key = (evt.Type, evt.Target ?? string.Empty);

        if (evt.IsLoading)
            _lastByKey[key] = evt;                 // store snapshot once
        else
            _lastByKey.TryRemove(key, out _);      // no longer loading: no need for snapshot anymore

        _log.LogInformation("[ReportAsync] Broadcast {n} subscribers...", _subscribers.Count);
        // The event is broadcast whether or not it is still loading.
        foreach (var kvp in _subscribers.ToArray()) // snapshot of the current subscribers
        {
            int id = kvp.Key;
            NamedPipeServerStream s = kvp.Value;

            if (!s.IsConnected) { _subscribers.TryRemove(id, out _); continue; }
            try
            {
                await WriteAsync(s, evt, ct).ConfigureAwait(false); 
            }
            catch
            {
                _subscribers.TryRemove(id, out _);  
                try { s.Dispose(); } catch { }  
            }
        }
    }
}
