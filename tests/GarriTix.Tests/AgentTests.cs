using System.Text;
using GarriTix.Agent.Shared;
using GarriTix.Agent.Shared.Ipc;
using GarriTix.Agent.Shared.Models;
using GarriTix.Agent.Syst;
using GarriTix.Agent.Syst.Ipc;
using GarriTix.Agent.Syst.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GarriTix.Tests;

/// <summary>The catalogue refresh, answered on the data pipe.</summary>
public class CatalogTests : AgentHarness
{
    [Fact]
    public async Task A_catalog_request_answers_the_entries_with_their_detection_states_and_logos()
    {
        SetUninstallKey("{NP}", "Notepad Plus", "8.0");
        SetUninstallKey("7z", "Seven Archiver 24", "");
        File.WriteAllText(Path.Combine(DataPath, "AppxPackages.json"), """[{"Name": "Example.Calculator", "Version": "11.2.0.0"}]""");

        var catalog = (await CatalogAsync()).ToDictionary(s => s.Slug, s => (s.CurrentInstallStatus, s.CurrentInstallVersion));

        Assert.Equal(("Old Version Installed", "8.0"), catalog["notepadpp"]);
        Assert.Equal(("Installed", ""), catalog["sevenzip"]);
        Assert.Equal(("Installed", "11.2.0.0"), catalog["calculator"]);
        Assert.Equal(("Not Found", ""), catalog["legacytool"]);
        foreach (var slug in catalog.Keys)
            Assert.True(File.Exists(Path.Combine(DataPath, "LogoSVG", slug + ".svg")), slug);
        Assert.True(File.Exists(Path.Combine(Global.PublicDesktop, "GarriTix.lnk")));
        Assert.True(File.Exists(Path.Combine(Global.StartMenu, "GarriTix.lnk")));
    }

    [Fact]
    public async Task A_missing_logo_keeps_the_catalog_and_a_tampered_signature_empties_it_and_says_why()
    {
        Served["/logos/sevenzip.svg"] = null;
        Assert.Equal(4, (await CatalogAsync()).Count);
        Assert.False(File.Exists(Path.Combine(DataPath, "LogoSVG", "sevenzip.svg")));
        using var events = await SubscribeAsync();

        Served["/GarriTix-SoftwareList.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(new byte[256]));

        Assert.Empty(await CatalogAsync());
        var general = (await events.UntilAsync(e => e.Type == "General")).Last();
        Assert.Equal("Catalog", general.Target);
        Assert.False(general.IsLoading);
        Assert.NotEqual("End of refresh", general.Detail);
    }
}

/// <summary>The data pipe's rules on install and uninstall requests.</summary>
public class DataPipeRuleTests : AgentHarness
{
    [Fact]
    public async Task Invisible_unknown_and_policy_refused_entries_answer_not_ok()
    {
        await CatalogAsync();
        Assert.Contains("not available", (await Send(new InstallRequest("legacytool"))).Error);
        Assert.Contains("not found", (await Send(new InstallRequest("nothing"))).Error);
        Assert.False((await Send(new UninstallRequest("nothing"))).Ok);

        // Policy mode begins behind the licence, which the test grants itself.
        SetKey(@"SOFTWARE\Policies\GarriTix", new { PolicyMode = 1 });
        SetKey(@"SOFTWARE\Policies\GarriTix\Softwares", new { DeploymentNotAvailable = new[] { "sevenzip" }, DeploymentRequired = new[] { "notepadpp" } });
        Global.LicenseActive = true;
        var policy = Services.GetRequiredService<PolicyReader>();
        await policy.ReadGeneralPolicy();
        await policy.ReadSoftwarePolicy();

        Assert.Contains("not allowed by policy", (await Send(new InstallRequest("sevenzip"))).Error);
        Assert.Contains("not allowed by policy", (await Send(new UninstallRequest("notepadpp"))).Error);
    }

    [Fact]
    public async Task An_unlicensed_policy_request_answers_mode_0_and_the_defaults()
    {
        SetKey(@"SOFTWARE\Policies\GarriTix", new { PolicyMode = 1, DesktopShortcut = 0, ManifestUrl = "https://elsewhere.example/list.json", RefreshDelayMinutes = 30 });
        Global.LicenseActive = true;

        var config = Assert.IsType<GetPolicyResponse>(await Send(new GetPolicyRequest())).Config;

        Assert.False(config.LicenseActive);
        Assert.Equal(0, config.PolicyMode);
        Assert.Equal(1, config.DesktopShortcut);
        Assert.Equal(Global.DefaultManifestUrl, config.ManifestUrl);
        Assert.Equal(60, config.RefreshDelayMinutes);
        Assert.Equal("AVAILABLE", config.DefaultDeployment);
        Assert.Equal(DataPath, config.DataPath);
    }
}

/// <summary>Installs and uninstalls from the data pipe, reported on the events pipe.</summary>
public class InstallTests : AgentHarness
{
    [Fact]
    public async Task An_install_then_an_uninstall_run_the_package_and_report_it()
    {
        await CatalogAsync();
        using var events = await SubscribeAsync();

        Assert.True((await Send(new InstallRequest("notepadpp"))).Ok);
        var steps = await events.UntilAsync(e => e.Target == "notepadpp" && !e.IsLoading);
        Assert.Equal(["Queued", "Downloading", "Installing", "Installed"], steps.Where(e => e.Target == "notepadpp").Select(e => e.Detail));
        Assert.Equal(("Installed", "8.6.2"), (await CatalogAsync()).Where(s => s.Slug == "notepadpp").Select(s => (s.CurrentInstallStatus, s.CurrentInstallVersion)).Single());

        Assert.True((await Send(new UninstallRequest("notepadpp"))).Ok);
        steps = await events.UntilAsync(e => e.Target == "notepadpp" && !e.IsLoading);
        Assert.Equal(["Queued", "Uninstalling", "Uninstalled"], steps.Where(e => e.Target == "notepadpp").Select(e => e.Detail));
        Assert.Equal("Not Found", (await CatalogAsync()).Single(s => s.Slug == "notepadpp").CurrentInstallStatus);
    }

    [Fact]
    public async Task A_package_with_a_wrong_hash_ends_in_a_failed_event()
    {
        await CatalogAsync();
        using var events = await SubscribeAsync();
        Served["/packages/sevenzip.sh"] = Encoding.ASCII.GetBytes("#!/bin/sh\nexit 0\n");

        Assert.True((await Send(new InstallRequest("sevenzip"))).Ok);
        var last = (await events.UntilAsync(e => e.Target == "sevenzip" && !e.IsLoading)).Last();

        Assert.StartsWith("Install failed: ", last.Detail);
        Assert.Contains("Hash mismatch", last.Detail);
        Assert.Equal("Error", last.Severity);
        Assert.Equal("Not Found", (await CatalogAsync()).Single(s => s.Slug == "sevenzip").CurrentInstallStatus);
    }

    [Fact]
    public async Task An_installed_or_already_queued_entry_is_not_queued_again()
    {
        await CatalogAsync();
        var installer = Services.GetRequiredService<InstallerService>();
        using var events = await SubscribeAsync();
        var installed = new SoftwareManifest { Slug = "a", CurrentInstallStatus = "Installed" };
        var missing = new SoftwareManifest { Slug = "b", CurrentInstallStatus = "Not Found", DownloadUrl = "/slow", DownloadFileHashFull = new string('0', 64) };

        await installer.EnqueueInstallAsync(installed, CancellationToken.None);
        await installer.EnqueueUninstallAsync(missing, CancellationToken.None);
        await installer.EnqueueInstallAsync(missing, CancellationToken.None);
        await installer.EnqueueInstallAsync(missing, CancellationToken.None);

        var steps = await events.UntilAsync(e => !e.IsLoading);
        Assert.All(steps, e => Assert.Equal("b", e.Target));
        Assert.Single(steps, e => e.Detail == "Queued");
        Assert.StartsWith("Install failed: ", steps.Last().Detail);
    }
}

/// <summary>The events pipe.</summary>
public class EventsPipeTests : AgentHarness
{
    [Fact]
    public async Task A_subscriber_gets_the_events_in_progress_then_the_live_ones()
    {
        var events = Services.GetRequiredService<PipeServerEvents>();
        await events.ReportAsync(new StatusEvent("Software", "done", "Installed", false), CancellationToken.None);
        await events.ReportAsync(new StatusEvent("Software", "busy", "Downloading", true), CancellationToken.None);

        using var s = new Subscriber();
        await s.ConnectAsync();
        var first = await s.Events.Reader.ReadAsync();
        Assert.Equal(("busy", "Downloading"), (first.Target, first.Detail));

        await events.ReportAsync(new StatusEvent("Software", "busy", "Installing", true), CancellationToken.None);
        var live = await s.Events.Reader.ReadAsync();
        Assert.Equal(("busy", "Installing"), (live.Target, live.Detail));
    }
}

/// <summary>The policy rules, behind the licence that the test grants itself.</summary>
public class PolicyTests : AgentHarness
{
    [Fact]
    public async Task Licensed_registry_values_are_taken_and_invalid_ones_fall_back()
    {
        SetKey(@"SOFTWARE\Policies\GarriTix", new { PolicyMode = 1, DesktopShortcut = 0, StartMenuShortcut = 7, ManifestUrl = "ftp://list.example", DownloadBaseUrl = " https://dl.example ", RefreshDelayMinutes = 5, DefaultDeployment = "notavailable" });
        Global.LicenseActive = true;
        var policy = Services.GetRequiredService<PolicyReader>();
        await policy.ReadGeneralPolicy();

        Assert.Equal((1, 0, 1), (Global.PolicyMode, Global.DesktopShortcut, Global.StartMenuShortcut));
        Assert.Equal((Global.DefaultManifestUrl, "https://dl.example"), (Global.ManifestUrl, Global.DownloadBaseUrl));
        Assert.Equal((60, "notavailable"), (Global.RefreshDelayMinutes, Global.DefaultDeployment));

        SetKey(@"SOFTWARE\Policies\GarriTix", new { PolicyMode = 2, DesktopShortcut = 0 });
        await policy.ReadGeneralPolicy();
        Assert.Equal((0, 1), (Global.PolicyMode, Global.DesktopShortcut));
    }

    [Fact]
    public async Task The_four_deployment_lists_give_each_entry_its_deployment()
    {
        SetKey(@"SOFTWARE\Policies\GarriTix", new { PolicyMode = 1 });
        SetKey(@"SOFTWARE\Policies\GarriTix\Softwares", new
        {
            DeploymentAvailable = new[] { "a", "D" },
            DeploymentRequired = new[] { "b", "missing" },
            DeploymentNotAvailable = new[] { "c" },
            DeploymentUninstall = new[] { "d" }
        });
        var store = Services.GetRequiredService<CatalogStore>();
        store.Reset(new[] { "a", "b", "c", "d", "e" }.Select(s => new SoftwareManifest { Slug = s }));
        Global.LicenseActive = true;
        var policy = Services.GetRequiredService<PolicyReader>();
        await policy.ReadGeneralPolicy();
        await policy.ReadSoftwarePolicy();

        var deployment = store.All().ToDictionary(s => s.Slug, s => s.Deployment);
        Assert.Equal(["AVAILABLE", "REQUIRED", "NOTAVAILABLE", "UNINSTALL", "AVAILABLE"], new[] { "a", "b", "c", "d", "e" }.Select(s => deployment[s]));
    }
}

/// <summary>Install detection, on the registry and AppX stand-ins.</summary>
public class DetectionTests : AgentHarness
{
    private string Detect(int type, string pattern, string target)
    {
        var found = Services.GetRequiredService<InstalledSoftware>().DetectOne(new SoftwareManifest { Slug = "s", DetectionType = type, DetectionDisplayName = pattern, TargetVersion = target });
        return $"{found.status} {found.version}".Trim();
    }

    [Fact]
    public void Detects_by_version_by_name_and_by_the_highest_appx_version()
    {
        SetUninstallKey("alpha", "Alpha Editor", "1.5");
        SetKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\beta", new { DisplayName = "Beta Tool" });
        File.WriteAllText(Path.Combine(DataPath, "AppxPackages.json"), """
            [{"Name": "Gamma.App", "Version": "1.0.0.0"}, {"Name": "Gamma.App", "Version": "3.1.0.0"}, {"Name": "Gamma.App", "Version": "2.0.0.0"}, {"Name": "Other", "Version": "9.0.0.0"}]
            """);

        Assert.Equal("Old Version Installed 1.5", Detect(1, "^alpha", "2.0"));
        Assert.Equal("Installed 1.5", Detect(1, "^alpha", "1.5.0"));
        Assert.Equal("Installed", Detect(2, "Beta", "9.9"));
        Assert.Equal("Installed 3.1.0.0", Detect(3, @"^Gamma\.App$", "3.0"));
        Assert.Equal("Old Version Installed 3.1.0.0", Detect(3, @"^Gamma\.App$", "4.0"));
        Assert.Equal("Not Found", Detect(1, "([", "1.0"));
        Assert.Equal("Not Found", Detect(3, "([", "1.0"));
        Assert.Equal("Not Found", Detect(2, "^Delta", ""));
    }
}
