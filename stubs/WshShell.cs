// Stand-in for the Windows Script Host shell library (IWshRuntimeLibrary, a COM library that no
// package serves): a shortcut is saved as text lines, "Name=value" a property, at its path.
namespace IWshRuntimeLibrary;

internal interface IWshShortcut
{
    string TargetPath { get; set; }
    string WorkingDirectory { get; set; }
    string Arguments { get; set; }
    string Description { get; set; }
    string IconLocation { get; set; }
    void Save();
}

internal class WshShell
{
    public IWshShortcut CreateShortcut(string PathLink) => new Shortcut(PathLink);

    private sealed class Shortcut(string pathLink) : IWshShortcut
    {
        public string TargetPath { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string Description { get; set; } = "";
        public string IconLocation { get; set; } = "";

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pathLink))!);
            File.WriteAllLines(pathLink,
            [
                $"TargetPath={TargetPath}",
                $"WorkingDirectory={WorkingDirectory}",
                $"Arguments={Arguments}",
                $"Description={Description}",
                $"IconLocation={IconLocation}"
            ]);
        }
    }
}
