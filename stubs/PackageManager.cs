// Stand-in for the AppX package manager (Windows.Management.Deployment.PackageManager): FindPackages()
// lists the packages in Global.DataPath/AppxPackages.json, [{"Name": "...", "Version": "1.2.3.4"}].
using System.Text.Json;
using GarriTix.Agent.Shared;

namespace Windows.Management.Deployment;

internal sealed class PackageManager
{
    public IEnumerable<Package> FindPackages()
    {
        var file = Path.Combine(Global.DataPath, "AppxPackages.json");
        if (!File.Exists(file)) return [];
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        return doc.RootElement.EnumerateArray().Select(e =>
        {
            var v = e.GetProperty("Version").GetString()!.Split('.').Select(ushort.Parse).Concat(new ushort[4]).ToArray();
            return new Package(new PackageId(e.GetProperty("Name").GetString()!, new PackageVersion(v[0], v[1], v[2], v[3])));
        }).ToList();
    }
}

internal sealed record Package(PackageId Id);

internal sealed record PackageId(string Name, PackageVersion Version);

internal readonly record struct PackageVersion(ushort Major, ushort Minor, ushort Build, ushort Revision);
