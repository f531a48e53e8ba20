// Stand-in for the Windows registry (Microsoft.Win32.RegistryKey), compiled into the agent only when
// not building on Windows. HKLM is the folder Global.DataPath/Registry, a key is a sub-folder, and a
// key's values are in its values.json: a JSON number is a DWORD (int), a string is REG_SZ, an array
// of strings is REG_MULTI_SZ (string[]). A missing key or value gives null.
using System.Text.Json;
using GarriTix.Agent.Shared;

namespace Microsoft.Win32;

internal sealed class RegistryKey : IDisposable
{
    private readonly string _dir;

    private RegistryKey(string dir) => _dir = dir;

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
        => new(Path.Combine(Global.DataPath, "Registry"));

    public RegistryKey? OpenSubKey(string name)
    {
        var dir = Path.Combine([_dir, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);
        return Directory.Exists(dir) ? new RegistryKey(dir) : null;
    }

    public string[] GetSubKeyNames() => Directory.GetDirectories(_dir).Select(Path.GetFileName).ToArray()!;

    public object? GetValue(string name)
    {
        var file = Path.Combine(_dir, "values.json");
        if (!File.Exists(file)) return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        if (!doc.RootElement.TryGetProperty(name, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt32(out var dword) ? dword : null,
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Array => value.EnumerateArray().Select(e => e.GetString() ?? "").ToArray(),
            _ => null
        };
    }

    public void Dispose() { }
}
