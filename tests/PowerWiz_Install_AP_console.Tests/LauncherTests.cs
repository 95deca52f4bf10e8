using System.Diagnostics;
using System.Xml.Linq;

namespace PowerWiz_Install_AP_console.Tests;

/// <summary>
/// Runs the built launcher under mono, as a user would, from an installer folder made in a
/// temporary directory, with the stand-ins in stubs/, a registry folder and a Program Files folder of
/// its own. The tests of one class run one at a time.
/// </summary>
public class LauncherTests : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    readonly string temp = Directory.CreateTempSubdirectory("powerwiz").FullName;
    Process? launcher;

    string Installer => Path.Combine(temp, "installer");
    string Registry => Path.Combine(temp, "registry");
    string ProgramFiles => Path.Combine(temp, "ProgramFiles");
    string InstallFolder => Path.Combine(ProgramFiles, "BRIVERIA/PowerWiz/");

    const string ProductKey = @"SOFTWARE\BRIVERIA\PowerWiz";
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}";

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
        // Waits until each is reaped too: the launcher stops the first process named PowerWiz, a
        // zombie among them.
        foreach (int id in PowerWizIds())
        {
            using var powerWiz = Process.GetProcessById(id);
            powerWiz.Kill();
            powerWiz.WaitForExit(10000);
        }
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
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        info.Environment["PROGRAMFILES"] = ProgramFiles;
        info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["MONO_REGISTRY_PATH"] = Registry;
        info.Environment["BIOS_MODEL_NAME"] = "PW-100";
        info.Environment["LANG"] = language;
        info.Environment.Remove("LC_ALL");
        info.Environment.Remove("LC_MESSAGES");
        launcher = Process.Start(info)!;
    }

    void Run(string batSys)
    {
        Start(batSys);
        Assert.True(launcher!.WaitForExit(60000));
        Assert.Equal(0, launcher.ExitCode);
    }

    static string BatSys(string version, string movie = "intro.mp4") => $"[main]\nv={version}\n\n[PW-100]\nMovie={movie}\n";

    /// <summary>
    /// Puts the stand-in package from stubs/, made over for that version, in the installer folder;
    /// it takes that many seconds before it installs.
    /// </summary>
    void Package(string name, string version, int seconds = 0)
    {
        string path = Path.Combine(Installer, name);
        File.WriteAllText(path, File.ReadAllText(Path.Combine(Root, "stubs/130.msi")).Replace("1.3.0", version)
            .Replace("exec msiexec.exe", $"sleep {seconds}; exec msiexec.exe"));
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
    }

    string KeyFile(string key) => Path.Combine(Registry, "LocalMachine", key.Replace('\\', '/').ToLowerInvariant(), "values.xml");

    XDocument? Key(string key) => File.Exists(KeyFile(key)) ? XDocument.Load(KeyFile(key)) : null;

    string? Value(string key, string name) =>
        Key(key)?.Root!.Elements("value").SingleOrDefault(value => (string?)value.Attribute("name") == name)?.Value;

    /// <summary>The processes running PowerWiz.exe from this test's install folder.</summary>
    int[] PowerWizIds() => Process.GetProcessesByName("PowerWiz.exe").Select(process => process.Id)
        .Where(id => File.ReadAllText($"/proc/{id}/cmdline").StartsWith(InstallFolder + "PowerWiz.exe")).ToArray();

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
        Package("130.msi", "1.3.0");
        Start(BatSys("V1.0.0", movie: ""), language);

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
        Assert.Null(Key(ProductKey));
        Assert.False(Directory.Exists(ProgramFiles));
    }

    [Fact]
    public void FreshInstallTakesTheLargestNumberedPackageAndStartsPowerWiz()
    {
        Package("124.msi", "1.2.4");
        Package("130.msi", "1.3.0");
        Package("setup.msi", "1.4.0");
        Run(BatSys("V2.0.1"));

        Assert.Equal("1.3.0", Value(ProductKey, "AP_Version"));
        Assert.Equal(BatSys("V2.0.1"), File.ReadAllText(InstallFolder + "bat.sys"));
        Assert.Equal("V2.0.1", Value(UninstallKey, "DisplayVersion"));
        Assert.Equal("V2.0.1", Value(ProductKey, "DisplayVersion"));
        Assert.Single(PowerWizIds());
    }

    [Fact]
    public void FreshInstallWaitsForAPackageSlowerThanTheRegistryPoll()
    {
        // The launcher polls the registry for about ten seconds once the package is done.
        Package("130.msi", "1.3.0", seconds: 12);
        Run(BatSys("V2.0.1"));

        Assert.Equal(BatSys("V2.0.1"), File.ReadAllText(InstallFolder + "bat.sys"));
        Assert.Equal("V2.0.1", Value(ProductKey, "DisplayVersion"));
        Assert.Single(PowerWizIds());
    }

    [Fact]
    public void NoNumberedPackageInstallsNothing()
    {
        Package("setup.msi", "1.3.0");
        Run(BatSys("V2.0.1"));

        Assert.Null(Key(ProductKey));
        Assert.False(Directory.Exists(ProgramFiles));
    }

    [Fact]
    public void RerunWithoutNewerPackageKeepsVersionAndStartupAndRestartsPowerWiz()
    {
        Package("130.msi", "1.3.0");
        Run(BatSys("V2.0.1"));
        int old = Assert.Single(PowerWizIds());
        XDocument product = Key(ProductKey)!;
        product.Root!.Elements("value").Single(value => (string?)value.Attribute("name") == "Startup").Value = "0";
        product.Save(KeyFile(ProductKey));

        Run(BatSys("V2.0.2"));

        Assert.NotEqual(old, Assert.Single(PowerWizIds()));
        Assert.Equal("1.3.0", Value(ProductKey, "AP_Version"));
        Assert.Equal("0", Value(ProductKey, "Startup"));
        Assert.Equal(BatSys("V2.0.2"), File.ReadAllText(InstallFolder + "bat.sys"));
        Assert.Equal("V2.0.2", Value(UninstallKey, "DisplayVersion"));
        Assert.Equal("V2.0.2", Value(ProductKey, "DisplayVersion"));
    }

    [Fact]
    public void RerunWithNewerPackageStopsPowerWizAndUninstallsTheOldVersion()
    {
        Package("124.msi", "1.2.4");
        Run(BatSys("V2.0.1"));
        Assert.Single(PowerWizIds());
        Package("130.msi", "1.3.0");

        Run(BatSys("V2.0.1"));

        // Under Mono the launcher keeps the product key as it first read it, so its wait for the
        // uninstall times out and the newer package is not installed: the test checks no further.
        Assert.Empty(PowerWizIds());
        Assert.Null(Key(ProductKey));
        Assert.Null(Key(UninstallKey));
        Assert.False(Directory.Exists(InstallFolder));
    }
}
