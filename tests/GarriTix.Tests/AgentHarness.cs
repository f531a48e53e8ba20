using System.IO.Pipes;
using System.Net;
using System.Text.Json;
using System.Threading.Channels;
using GarriTix.Agent.Net.Ipc;
using GarriTix.Agent.Net.Services;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Syst;
using GarriTix.Agent.Syst.Ipc;
using GarriTix.Agent.Syst.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GarriTix.Tests;

/// <summary>
/// The agent's classes wired as its Program wires them, beside the network service's download pipe,
/// with Global.DataPath in a temporary folder and the catalogue stand-in served from 127.0.0.1.
/// </summary>
public abstract class AgentHarness : IAsyncLifetime
{
    protected const string DataPipe = "GarriTixTest.Data";
    protected const string EventsPipe = "GarriTixTest.Events";
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Task> _servers = new();
    private LocalHttp _http = null!;

    protected static readonly string Catalog = Path.Combine(RepoRoot(), "stubs", "catalog");
    protected readonly string DataPath = Directory.CreateTempSubdirectory().FullName;
    protected ServiceProvider Services = null!;
    /// <summary>Bodies served instead of the catalogue stand-in's files, by URL path (null answers 404); /slow answers after 500 ms.</summary>
    protected readonly Dictionary<string, byte[]?> Served = new();

    public static string RepoRoot()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "GarriTix.slnx"))) root = Path.GetDirectoryName(root)!;
        return root;
    }

    public virtual Task InitializeAsync()
    {
        Global.DataPath = DataPath;
        Global.PublicDesktop = Path.Combine(DataPath, "Desktop");
        Global.StartMenu = Path.Combine(DataPath, "StartMenu");
        Global.PolicyMode = 0;
        _http = new LocalHttp(async ctx =>
        {
            var path = ctx.Request.Url!.AbsolutePath;
            if (path == "/slow") await Task.Delay(500);
            var file = Path.Combine(Catalog, path.TrimStart('/'));
            if (Served.TryGetValue(path, out var body)) await LocalHttp.WriteAsync(ctx, body ?? [], body is null ? 404 : 200);
            else if (File.Exists(file)) await LocalHttp.WriteAsync(ctx, File.ReadAllBytes(file));
            else ctx.Response.StatusCode = 404;
        });
        Global.DefaultManifestUrl = _http.Url + "/GarriTix-SoftwareList.json";
        Global.DefaultDownloadBaseUrl = _http.Url;
        PathHardening.Secure();

        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<Downloader>();
        services.AddSingleton<PipeServerDownload>();
        services.AddSingleton<Refresh>();
        services.AddSingleton<InstallerService>();
        services.AddSingleton<InstalledSoftware>();
        services.AddSingleton<PolicyReader>();
        services.AddSingleton<LicenseValidator>();
        services.AddSingleton<CheckSig>();
        services.AddSingleton<PipeServer>();
        services.AddSingleton<PipeServerEvents>();
        services.AddSingleton<PipeServerData>();
        services.AddSingleton<PipeClient>();
        services.AddSingleton<PipeClientDownload>();
        services.AddSingleton<CatalogStore>();
        Services = services.BuildServiceProvider();

        _servers.Add(Services.GetRequiredService<PipeServerDownload>().StartDownloadAsync("GarriTixPipe.Agent.Download", _cts.Token));
        _servers.Add(Services.GetRequiredService<PipeServerData>().StartDataAsync(DataPipe, _cts.Token));
        _servers.Add(Services.GetRequiredService<PipeServerEvents>().StartEventsAsync(EventsPipe, _cts.Token));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _cts.Cancel();
        await Task.WhenAll(_servers);
        _http.Dispose();
        await Services.DisposeAsync();
        Directory.Delete(DataPath, true);
    }

    protected Task<ServerResponse> Send(ServerRequest req)
        => new PipeClient(NullLogger<PipeClient>.Instance).RoundTripAsync(DataPipe, req, CancellationToken.None);

    protected async Task<List<GarriTix.Agent.Shared.Models.SoftwareManifest>> CatalogAsync()
        => Assert.IsType<GetCatalogResponse>(await Send(new GetCatalogRequest())).Softwares.ToList();

    /// <summary>Writes a key of the registry stand-in, its values as JSON.</summary>
    protected void SetKey(string path, object values)
    {
        var dir = Path.Combine([DataPath, "Registry", .. path.Split('\\')]);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "values.json"), JsonSerializer.Serialize(values));
    }

    protected void SetUninstallKey(string name, string displayName, string displayVersion)
        => SetKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name, new { DisplayName = displayName, DisplayVersion = displayVersion });

    /// <summary>An events pipe client: every StatusEvent read lands in Events.</summary>
    protected sealed class Subscriber : IDisposable
    {
        private readonly NamedPipeClientStream _pipe = new(".", EventsPipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        public readonly Channel<StatusEvent> Events = Channel.CreateUnbounded<StatusEvent>();

        public async Task ConnectAsync()
        {
            await _pipe.ConnectAsync(3000);
            await Framing.WriteAsync(_pipe, new SubscribeStatusRequest(), CancellationToken.None);
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                        if (await Framing.ReadAsync<ServerRequest>(_pipe, CancellationToken.None) is StatusEvent e)
                            Events.Writer.TryWrite(e);
                }
                catch { Events.Writer.TryComplete(); }
            });
        }

        /// <summary>Reads events until one matches, and returns the ones read.</summary>
        public async Task<List<StatusEvent>> UntilAsync(Func<StatusEvent, bool> match)
        {
            var read = new List<StatusEvent>();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            while (true)
            {
                var e = await Events.Reader.ReadAsync(timeout.Token);
                read.Add(e);
                if (match(e)) return read;
            }
        }

        public void Dispose() => _pipe.Dispose();
    }

    /// <summary>Subscribes, and returns once the server holds the subscription (its snapshot has arrived).</summary>
    protected async Task<Subscriber> SubscribeAsync()
    {
        var events = Services.GetRequiredService<PipeServerEvents>();
        await events.ReportAsync(new StatusEvent("Test", "ready", "", true), CancellationToken.None);
        var s = new Subscriber();
        await s.ConnectAsync();
        await s.UntilAsync(e => e.Type == "Test");
        await events.ReportAsync(new StatusEvent("Test", "ready", "", false), CancellationToken.None);
        await s.UntilAsync(e => e.Type == "Test");
        return s;
    }
}
