using System.Net;
using System.Net.Sockets;

namespace GarriTix.Tests;

/// <summary>An HttpListener on 127.0.0.1 and a free port, answering each request with a handler.</summary>
public sealed class LocalHttp : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalHttp(Func<HttpListenerContext, Task> handle)
    {
        // Port 0 makes the OS pick a free port; the probe is stopped again so the HttpListener can
        // bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Dispose closes the listener, which makes GetContextAsync throw; returning here
                // is what ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // A handler that throws turns into a 500 rather than stopping the loop.
                try { await handle(ctx); } catch { ctx.Response.StatusCode = 500; }
                try { ctx.Response.Close(); } catch { }
            }
        });
    }

    public string Url { get; }

    public static async Task WriteAsync(HttpListenerContext ctx, byte[] body, int status = 200)
    {
        ctx.Response.StatusCode = status;
        await ctx.Response.OutputStream.WriteAsync(body);
    }

    public void Dispose() => _listener.Close();
}
