/*
 * Decides whether one catalogue entry is installed and how its version compares with the target.
 * Detection type 3 scans AppX packages and keeps the highest matching version. Other types scan
 * the 64-bit and 32-bit Uninstall registry keys and stop at the first entry whose DisplayName
 * matches the entry's regex. Type 1 then compares DisplayVersion and type 2 only checks that the
 * entry exists. Any other type never returns on a match, so it ends as Not Found.
 */
using Windows.Management.Deployment;
using System;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GarriTix.Agent.Shared.Models;

namespace GarriTix.Agent.Syst.Services;

public sealed class InstalledSoftware
{
    private readonly ILogger<InstalledSoftware> _log;
    private readonly CatalogStore _catalogStore;
    public InstalledSoftware(
        ILogger<InstalledSoftware> log,
        CatalogStore catalogStore)
    {
        _log = log;
        _catalogStore = catalogStore;
    }

    /// <summary>
    /// Result record: version holds the installed version text and stays empty for Not Found and
    /// for existence-only detection.
    /// </summary>
    public class InstalledSoftwareManifest
    {
        public string Slug { get; set; } = "";
        public string status { get; set; } = "";
        public string version { get; set; } = "";
    }

    public InstalledSoftwareManifest DetectOne(SoftwareManifest softwareinfos)
    {
        // When TargetVersion is missing or cannot be parsed, hasTarget is false and targetVer is
        // null, so each comparison below is skipped and any product that is found counts as
        // Installed.
        bool hasTarget = Version.TryParse(softwareinfos.TargetVersion, out var targetVer);
        const int TypeMsiVersion = 1;
        const int TypeMsiExists = 2;

        if (softwareinfos.DetectionType == 3)
        {
            return DetectAppx(softwareinfos, hasTarget, targetVer);
        }
        string[] roots = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        // With the 64-bit view, the first root is the native key and the WOW6432Node root holds
        // the 32-bit entries, whichever bitness this process runs as.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        foreach (var root in roots)
        {
            using var rootKey = hklm.OpenSubKey(root);
            if (rootKey == null) continue;

            foreach (var subName in rootKey.GetSubKeyNames())
            {
                using var key = rootKey.OpenSubKey(subName);
                if (key == null) continue;

                var displayName = key.GetValue("DisplayName") as string;
                if (string.IsNullOrEmpty(displayName)) continue;

                bool nameMatch;
                try
                {
                    // The pattern may match anywhere in DisplayName, ignoring case, and a
                    // one-second timeout limits how long a slow pattern can run.
                    nameMatch = Regex.IsMatch(
                        displayName,
                        softwareinfos.DetectionDisplayName,
                        RegexOptions.IgnoreCase,
                        TimeSpan.FromSeconds(1));
                }
                catch (ArgumentException ex)
                {
                    _log.LogWarning(ex,
                        "[DetectOne] Invalid regex for slug '{Slug}': pattern='{Pattern}'",
                        softwareinfos.Slug, softwareinfos.DetectionDisplayName);
                    // A bad pattern would fail on every key, so detection ends at once as Not
                    // Found.
                    return new InstalledSoftwareManifest { Slug = softwareinfos.Slug, status = "Not Found", version = "" };
                }
                catch (RegexMatchTimeoutException ex)
                {
                    _log.LogWarning(ex,
                        "[DetectOne] Regex timeout for slug '{Slug}' on DisplayName='{DisplayName}'",
                        softwareinfos.Slug, displayName);
                    // A timeout skips only this key, and later keys are still tried.
                    continue;
                }

                if (!nameMatch)
                {
                    continue; 
                }

                // Case 1: Version
                if (softwareinfos.DetectionType == TypeMsiVersion)
                {
                    // A missing or non-string DisplayVersion becomes an empty string, which fails
                    // to parse and leaves instVer null.
                    var instVerStr = key.GetValue("DisplayVersion") as string ?? "";
                    Version.TryParse(instVerStr, out var instVer);
                    // Missing components count as 0, so DisplayVersion 1.5 meets target 1.5.0.
                    if (instVer != null) instVer = new Version(instVer.Major, instVer.Minor, Math.Max(instVer.Build, 0), Math.Max(instVer.Revision, 0));

                    if (hasTarget && instVer != null && instVer >= targetVer)
                    {
                        return new InstalledSoftwareManifest { Slug = softwareinfos.Slug, status = "Installed", version = instVerStr };
                    }
                    else if (instVer != null && hasTarget)
                    {
                        return new InstalledSoftwareManifest { Slug = softwareinfos.Slug, status = "Old Version Installed", version = instVerStr };
                    }
                    else
                    {
                        
                        // Reached when there is no target or DisplayVersion cannot be parsed; the
                        // product still counts as Installed, with the raw text as its version.
                        return new InstalledSoftwareManifest { Slug = softwareinfos.Slug, status = "Installed", version = instVerStr };
                    }
                }

                // Case 2: Existence
                if (softwareinfos.DetectionType == TypeMsiExists)
                {
                    return new InstalledSoftwareManifest { Slug = softwareinfos.Slug, status = "Installed", version = "" };
                }
            }
        }

        return new InstalledSoftwareManifest { Slug = softwareinfos.Slug, status = "Not Found", version = "" };
    }

    /// <summary>
    /// Unlike the registry scan, this checks every package and keeps the highest matching version,
    /// so several installed versions of one package report the newest.
    /// </summary>
    private InstalledSoftwareManifest DetectAppx(SoftwareManifest softwareinfos, bool hasTarget, Version targetVer)
    {
       // Precompile the pattern once (same security as MSI: timed-out regex counts as no match).
        Regex pattern;
        try
        {
            pattern = new Regex(
                softwareinfos.DetectionDisplayName,
                RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            _log.LogWarning(ex,
                "[DetectOne] Invalid regex for slug '{Slug}': pattern='{Pattern}'",
                softwareinfos.Slug, softwareinfos.DetectionDisplayName);
            return new InstalledSoftwareManifest { Slug = softwareinfos.Slug, status = "Not Found", version = "" };
        }

        Version? best = null;   // highest OBSERVED version among ALL matching packages

        try
        {
            var mgr = new PackageManager();
            // An exception during enumeration is logged below and ends the scan, keeping whatever
            // best version was found up to that point.
            foreach (var pkg in mgr.FindPackages())
            {
                PackageId id = pkg.Id;

                bool nameMatch;
                try
                {
                    nameMatch = pattern.IsMatch(id.Name);
                }
                catch (RegexMatchTimeoutException ex)
                {
                    _log.LogWarning(ex,
                        "[DetectOne] Regex timeout for slug '{Slug}' on package '{PackageName}'",
                        softwareinfos.Slug, id.Name);
                    continue;
                }
                if (!nameMatch) continue;

                // The package version parts are unsigned 16-bit numbers, which widen to int for
                // System.Version.
                var v = new Version(
                    id.Version.Major, id.Version.Minor,
                    id.Version.Build, id.Version.Revision);

                if (best == null || v > best)
                    best = v;
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "[DetectOne] AppX enumeration failed for slug '{Slug}'", softwareinfos.Slug);
        }

        // No matching package, or enumeration failing before any match, gives Not Found.
        if (best == null)
            return new InstalledSoftwareManifest { Slug = softwareinfos.Slug, status = "Not Found", version = "" };

        // Same semantics as the MSI path ("hasTarget &&"): no/unparseable target version -> "Installed".
        bool isOld = hasTarget && best < targetVer;
        return new InstalledSoftwareManifest
        {
            Slug = softwareinfos.Slug,
            status = isOld ? "Old Version Installed" : "Installed",
            version = best.ToString()
        };

    }
}
