using System.Diagnostics;
using Xunit;

namespace GarriTix.Tests;

/// <summary>The built net48 exes, run with mono in a temporary copy of their output folder.</summary>
public class MonoProgramTests
{
    private static string CopyOutput(string project)
    {
        // The test binary runs from bin/<configuration>/<framework>, so the parent folder's name
        // picks the matching net48 build.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var from = Path.Combine(AgentHarness.RepoRoot(), project, "bin", configuration, "net48");
        // Each test gets its own copy, so deleting or editing files never touches the build
        // output.
        var to = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        return to;
    }

    private static int Run(string dir, string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { WorkingDirectory = dir };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Kill(true) also ends child processes such as xvfb-run's X server and mono.
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException(file); }
        return p.ExitCode;
    }

    /// <summary>
    /// -a lets xvfb-run pick a free display number, so several runs at once don't clash.
    /// </summary>
    private static int RunMessageUI(string dir) => Run(dir, "xvfb-run", "-a", "-s", "-screen 0 1024x768x24", "mono", "MessageUI.exe");

    [Fact]
    public void MessageUI_shows_the_window_and_exits_with_the_button_pressed()
    {
        var dir = CopyOutput("VALRORIOMessageUI");
        // Button2 sits at (210, 235) in the window, 150x30.
        File.WriteAllText(Path.Combine(dir, "click.sh"), """
            mono MessageUI.exe & p=$!
            w=$(xdotool search --sync --onlyvisible --name "GarriTix - Notice" | head -1)
            sleep 1
            eval $(xdotool getwindowgeometry --shell $w)
            xdotool mousemove $((X+285)) $((Y+250)) click 1
            wait $p
            """);
        // The click lands at (285, 250), the centre of Button2: 210 + 150/2 and 235 + 30/2. bash
        // exits with the result of "wait", so MessageUI's exit code is checked.
        Assert.Equal(2, Run(dir, "xvfb-run", "-a", "-s", "-screen 0 1024x768x24", "bash", "click.sh"));
        Assert.Contains("Result  : 2", File.ReadAllText(Path.Combine(dir, "VALRORIOMessageUI.log")));
    }

    [Fact]
    public void MessageUI_exits_21_without_png_22_without_language_20_on_a_bad_timeout()
    {
        var dir = CopyOutput("VALRORIOMessageUI");
        File.Delete(Path.Combine(dir, "logo.png"));
        Assert.Equal(21, RunMessageUI(dir));

        dir = CopyOutput("VALRORIOMessageUI");
        var config = Path.Combine(dir, "MessageUIConfig.xml");
        File.WriteAllText(config, File.ReadAllText(config).Replace("id=\"default\"", "id=\"zz\""));
        Assert.Equal(22, RunMessageUI(dir));

        // The id is still "zz" here, so expecting 20 rather than 22 means the timeout is checked
        // before the language.
        File.WriteAllText(config, File.ReadAllText(config).Replace("<TimeOut>10</TimeOut>", "<TimeOut>ten</TimeOut>"));
        Assert.Equal(20, RunMessageUI(dir));
    }

    [Fact]
    public void UserProcess_writes_a_digit_per_name_and_80_without_argument()
    {
        var dir = CopyOutput("ProcessReader");
        // Keeps a "sleep" process running, so the first name given has a live match.
        using var sleeper = Process.Start("sleep", "60");
        try
        {
            Assert.Equal(0, Run(dir, "mono", "UserProcess.exe", "sleep", "garritix_no_such_process"));
            var result = File.ReadAllText(Path.Combine(dir, "IxsaRio.result"));
            // One digit per name, in argument order: 2 or 3 for the running sleep, 1 for the
            // missing name.
            Assert.Matches("^[23]1$", result);
        }
        finally { sleeper.Kill(); }

        Assert.Equal(80, Run(dir, "mono", "UserProcess.exe"));
        Assert.Equal("80", File.ReadAllText(Path.Combine(dir, "IxsaRio.result")));
    }
}
