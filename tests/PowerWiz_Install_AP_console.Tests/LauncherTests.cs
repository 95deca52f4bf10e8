using System.Diagnostics;

namespace PowerWiz_Install_AP_console.Tests;

/// <summary>
/// Runs the built launcher under mono, as a user would, from an installer folder made in a
/// temporary directory, with the stand-ins in stubs/ and a registry folder of its own. The tests of
/// one class run one at a time.
/// </summary>
public class LauncherTests : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    readonly string temp = Directory.CreateTempSubdirectory("powerwiz").FullName;
    Process? launcher;

    string Installer => Path.Combine(temp, "installer");
    string Registry => Path.Combine(temp, "registry");

    public LauncherTests()
    {
        Directory.CreateDirectory(Installer);
        foreach (string name in new[] { "PowerWiz_Install_AP_console.exe", "PowerWiz_Install_AP_console.exe.config" })
            File.Copy(Path.Combine(Root, "src/PowerWiz_Install_AP_console/bin/Debug/net48", name), Path.Combine(Installer, name));
    }

    public void Dispose()
    {
        if (launcher is { HasExited: false })
            launcher.Kill();
        Directory.Delete(temp, true);
    }

    void Start(string batSys, string language = "en_US.UTF-8")
    {
        File.WriteAllText(Path.Combine(Installer, "bat.sys"), batSys);
        // Output goes to a file: a pipe would stay open as long as a child of the launcher runs.
        var info = new ProcessStartInfo("/bin/sh", "-c \"exec mono PowerWiz_Install_AP_console.exe >../launcher.log 2>&1\"")
        {
            WorkingDirectory = Installer,
        };
        info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["MONO_REGISTRY_PATH"] = Registry;
        info.Environment["BIOS_MODEL_NAME"] = "PW-100";
        info.Environment["LANG"] = language;
        info.Environment.Remove("LC_ALL");
        info.Environment.Remove("LC_MESSAGES");
        launcher = Process.Start(info)!;
    }

    static string[] Xdotool(params string[] args)
    {
        var info = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true };
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        using var xdotool = Process.Start(info)!;
        string output = xdotool.StandardOutput.ReadToEnd();
        xdotool.WaitForExit();
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// The window with that name, or null. Names are compared as getwindowname gives them: Mono
    /// stores a caption's UTF-8 bytes in WM_NAME as a Latin-1 string, which search --name misreads.
    /// </summary>
    static string? FindWindow(string name) =>
        Xdotool("search", "--name", ".").FirstOrDefault(window => Xdotool("getwindowname", window).FirstOrDefault() == name);

    [Theory]
    [InlineData("en_US.UTF-8", "Warning")]
    [InlineData("zh_TW.UTF-8", "警告")]
    public void UnsupportedComputerShowsWarningAndInstallsNothing(string language, string caption)
    {
        Start("[main]\nv=V1.0.0\n\n[PW-100]\nMovie=\n", language);

        string? window = null;
        for (int i = 0; i < 120 && window == null; i++)
        {
            Thread.Sleep(500);
            window = FindWindow(caption);
        }
        Assert.NotNull(window);
        Xdotool("key", "--window", window, "Return");

        Assert.True(launcher!.WaitForExit(30000));
        Assert.Equal(0, launcher.ExitCode);
        Assert.False(Directory.Exists(Path.Combine(Registry, "LocalMachine/software/briveria")));
    }
}
