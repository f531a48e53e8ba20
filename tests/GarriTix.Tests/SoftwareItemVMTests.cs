using GarriTix.Agent.Shared.Models;
using GarriTix.Agent.UI.Models;
using Xunit;

namespace GarriTix.Tests;

/// <summary>The catalogue window's rules for one row.</summary>
public class SoftwareItemVMTests
{
    /// <summary>
    /// Defaults: target 1.3, detection type 1, policy mode off, no deployment.
    /// </summary>
    private static SoftwareItemVM Row(string status, string current, string target = "1.3", bool policyMode = false, string deployment = "", int detection = 1)
        => new(new SoftwareManifest { Slug = "s", CurrentInstallStatus = status, CurrentInstallVersion = current, TargetVersion = target, Deployment = deployment, DetectionType = detection }, policyMode);

    /// <summary>
    /// I, U and X stand for install, update and uninstall, so a row's whole button set compares as
    /// one string.
    /// </summary>
    private static string Buttons(SoftwareItemVM r)
        => $"{(r.ShowInstallButton ? "I" : "")}{(r.ShowUpdateButton ? "U" : "")}{(r.ShowUninstallButton ? "X" : "")}";

    [Fact]
    public void Out_of_policy_mode_the_buttons_follow_the_install_state()
    {
        Assert.Equal("I", Buttons(Row("Not Found", "")));
        Assert.Equal("UX", Buttons(Row("Old Version Installed", "1.2")));
        Assert.Equal("X", Buttons(Row("Installed", "1.3")));
        var required = Row("Installed", "1.3", deployment: "REQUIRED");
        // Outside policy mode, REQUIRED changes nothing: the card stays enabled, fully opaque and
        // without a badge.
        Assert.Equal(("X", true, 1.0, false), (Buttons(required), required.IsCardEnabled, required.CardOpacity, required.ShowPolicyInstalledBadge));
    }

    [Fact]
    public void In_policy_mode_only_available_entries_have_buttons_and_required_ones_a_badge()
    {
        // A lowercase "available" still counts as available.
        Assert.Equal("I", Buttons(Row("Not Found", "", policyMode: true, deployment: "available")));
        Assert.Equal("", Buttons(Row("Not Found", "", policyMode: true, deployment: "NOTAVAILABLE")));
        var required = Row("Installed", "1.3", policyMode: true, deployment: "REQUIRED");
        Assert.Equal(("", false, 0.65, true), (Buttons(required), required.IsCardEnabled, required.CardOpacity, required.ShowPolicyInstalledBadge));
    }

    [Fact]
    public void Versions_show_old_current_and_unreadable_states()
    {
        Assert.Equal((false, "1.3"), (Row("Not Found", "").IsUpToDate, Row("Not Found", "").VersionToShow));
        Assert.Equal((false, "1.2 -> 1.3"), (Row("Old Version Installed", "1.2").IsUpToDate, Row("Old Version Installed", "1.2").VersionToShow));
        // 1.3.0 equals 1.3, because missing parts count as zero.
        Assert.Equal((true, "1.3"), (Row("Installed", "1.3.0").IsUpToDate, Row("Installed", "1.3.0").VersionToShow));
        // Equal versions count as up to date even when the status says old, so only uninstall is
        // shown.
        Assert.Equal((true, "X"), (Row("Old Version Installed", "1.3", "1.3.0").IsUpToDate, Buttons(Row("Old Version Installed", "1.3", "1.3.0"))));
        // A one-part version "8" is shown as "8.0".
        Assert.Equal((false, "8.0 -> 9.1"), (Row("Installed", "8", "9.1").IsUpToDate, Row("Installed", "8", "9.1").VersionToShow));
        // An unreadable version is never up to date and is shown as given.
        Assert.Equal((false, "beta"), (Row("Installed", "beta").IsUpToDate, Row("Installed", "beta").VersionToShow));
    }

    [Fact]
    public void Detection_type_2_is_up_to_date_whenever_found()
    {
        // Detection type 2 ignores the version, so an empty version is still up to date.
        var row = Row("Installed", "", detection: 2);
        Assert.Equal((true, "X"), (row.IsUpToDate, Buttons(row)));
    }
}
