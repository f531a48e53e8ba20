using System.Security.Cryptography;
using System.Text;
using GarriTix.Agent.Net.Ipc;
using GarriTix.Agent.Net.Services;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Ipc;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarriTix.Tests;

/// <summary>The network service's download pipe, over a real pipe and a local HTTP server.</summary>
public sealed class DownloadPipeTests : IAsyncLifetime
{
    private const string Pipe = "GarriTixTest.Download";
    private static readonly byte[] Payload = Encoding.UTF8.GetBytes("installer bytes");
    private readonly CancellationTokenSource _cts = new();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly PipeClient _client = new(NullLogger<PipeClient>.Instance);
    private int _busyCalls;
    private LocalHttp _http = null!;
    private Task _server = Task.CompletedTask;

    public Task InitializeAsync()
    {
        Global.DataPath = _dir;
        _http = new LocalHttp(async ctx =>
        {
            switch (ctx.Request.Url!.AbsolutePath)
            {
                case "/file": await LocalHttp.WriteAsync(ctx, Payload); break;
                case "/json": await LocalHttp.WriteAsync(ctx, Encoding.UTF8.GetBytes("[{\"Slug\":\"a\"}]")); break;
                case "/redirect": ctx.Response.Redirect("/busy"); break;
                case "/busy":
                    if (Interlocked.Increment(ref _busyCalls) == 1)
                    {
                        ctx.Response.Headers.Add("Retry-After", "0");
                        ctx.Response.StatusCode = 429;
                    }
                    else await LocalHttp.WriteAsync(ctx, Payload);
                    break;
                default: ctx.Response.StatusCode = 404; break;
            }
        });
        var pipes = new PipeServerDownload(NullLogger<PipeServerDownload>.Instance,
            new Downloader(NullLogger<Downloader>.Instance), new PipeServer(NullLogger<PipeServer>.Instance));
        _server = pipes.StartDownloadAsync(Pipe, _cts.Token);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _cts.Cancel();
        await _server;
        _http.Dispose();
        Directory.Delete(_dir, true);
    }

    private Task<ServerResponse> Send(ServerRequest req) => _client.RoundTripAsync(Pipe, req, CancellationToken.None);

    [Fact]
    public async Task Downloads_a_file_a_checked_file_through_redirect_and_429_and_json()
    {
        var simple = Path.Combine(_dir, "simple.bin");
        Assert.True((await Send(new DownloadSimpleRequest(_http.Url + "/file", simple))).Ok);
        Assert.Equal(Payload, File.ReadAllBytes(simple));

        var complex = Path.Combine(_dir, "sub", "complex.bin");
        var hash = Convert.ToHexString(SHA256.HashData(Payload));
        Assert.True((await Send(new DownloadComplexRequest(_http.Url + "/redirect", complex, hash))).Ok);
        Assert.Equal(Payload, File.ReadAllBytes(complex));
        Assert.Equal(2, _busyCalls);

        var json = Assert.IsType<DownloadJsonResponse>(await Send(new DownloadJsonRequest(_http.Url + "/json")));
        Assert.Equal("[{\"Slug\":\"a\"}]", json.Json);
    }

    [Fact]
    public async Task A_wrong_hash_a_missing_file_a_path_outside_the_data_folder_or_another_request_answers_not_ok()
    {
        var complex = Path.Combine(_dir, "bad.bin");
        var bad = await Send(new DownloadComplexRequest(_http.Url + "/file", complex, new string('0', 64)));
        Assert.IsType<AckResponse>(bad);
        Assert.False(bad.Ok);
        Assert.Contains("Hash mismatch", bad.Error);
        Assert.False(File.Exists(complex));

        Assert.False((await Send(new DownloadSimpleRequest(_http.Url + "/missing", Path.Combine(_dir, "m.bin")))).Ok);

        var outside = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Assert.False((await Send(new DownloadSimpleRequest(_http.Url + "/file", outside))).Ok);
        Assert.False((await Send(new DownloadComplexRequest(_http.Url + "/file", outside, Convert.ToHexString(SHA256.HashData(Payload))))).Ok);
        Assert.False(File.Exists(outside));

        var other = await Send(new GetCatalogRequest());
        Assert.False(other.Ok);
        Assert.Equal("Unknown request", other.Error);
    }
}
