/*
 * Tests an uninstaller end to end. Each test builds a scratch install folder and home with an
 * uninstall key, starts helper processes (a node service on a port, processes posing as the app,
 * an Xvfb display), runs the exe through Uninstall, then checks what was stopped and removed.
 * Every process goes through Start, so Dispose can kill any still alive before deleting the
 * scratch tree. Eventually polls for results that come late, such as the service listening or the
 * install folder vanishing.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// Runs the built exe under mono as users do: from inside a scratch install folder, with a scratch
// home, stubs/ first on PATH and MONO_IOMAP=all. One class, so that no two tests run at once.
public sealed class UninstallTests : IDisposable
{
    const string AppName = "比特浏览器-复刻版";
    static readonly string Root = FindRoot();
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temp folder, which Dispose
    /// deletes.
    /// </summary>
    readonly string scratch = Directory.CreateTempSubdirectory().FullName;
    readonly List<Process> started = new();
    string InstallDir => Path.Combine(scratch, "install");
    string Home => Path.Combine(scratch, "home");
    // Mono keeps HKCU under the home, one lower-case folder per key.
    string KeyDir => Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall", AppName);

    public UninstallTests()
    {
        Directory.CreateDirectory(Path.Combine(InstallDir, "data"));
        // The test assembly's build configuration picks the exe from the matching output folder.
        string configuration = GetType().Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        File.Copy(Path.Combine(Root, "src/bin", configuration, "net48/BitCloneUninstaller.exe"), Path.Combine(InstallDir, "BitCloneUninstaller.exe"));
        Directory.CreateDirectory(KeyDir);
        // The key folder with an empty values file makes the uninstall entry exist, so the tests
        // can check that the folder is gone afterwards.
        File.WriteAllText(Path.Combine(KeyDir, "values.xml"), "<values/>");
    }

    [Fact]
    public void SilentUninstallStopsTheAppAndRemovesEverything()
    {
        // A trailing newline must be tolerated when the port is read, or the service on 23568
        // would get no shutdown.
        File.WriteAllText(Path.Combine(InstallDir, "data/port.txt"), "23568\n");
        Process service = Service(23568);
        string[] shortcuts = new[] { "Desktop", "桌面", "OneDrive/Desktop", ".config/Microsoft/Windows/Start Menu/Programs" }.Select(Shortcut).ToArray();
        // exec -a sets the sleep process's name to the path in $0. The twin outside the install
        // folder must keep running, so only processes inside the folder may be killed.
        Process inside = Start("bash", "-c", "exec -a \"$0\" sleep 60", InstallDir + "/chrome.exe");
        Process outside = Start("bash", "-c", "exec -a \"$0\" sleep 60", scratch + "/chrome.exe");

        Process run = Uninstall(null, "--silent");
        Assert.True(run.WaitForExit(60000));
        Assert.Equal(0, run.ExitCode);
        Assert.True(service.WaitForExit(5000), "the service got no shutdown");
        Assert.True(inside.WaitForExit(5000), "the app process in the install folder still runs");
        Assert.False(outside.HasExited);
        Assert.All(shortcuts, s => Assert.False(File.Exists(s), s));
        Assert.False(Directory.Exists(KeyDir));
        // Removal of the folder is polled for up to 15 seconds rather than checked once.
        Assert.True(Eventually(() => !Directory.Exists(InstallDir), 15), "the install folder stays");
    }

    [Fact]
    public void ConfirmationNoKeepsEverythingAndYesUninstalls()
    {
        string shortcut = Shortcut("Desktop");
        // With -displayfd 1, Xvfb writes the display number it picked to the redirected stdout,
        // and the first line becomes the DISPLAY value.
        string display = ":" + Start("Xvfb", "-displayfd", "1").StandardOutput.ReadLine();

        Process no = Uninstall(display);
        // Answering No must still exit 0 and leave the shortcut and folder in place.
        Click(display, "No");
        Assert.True(no.WaitForExit(30000));
        Assert.Equal(0, no.ExitCode);
        Assert.True(File.Exists(shortcut));
        Assert.True(Directory.Exists(InstallDir));

        Process yes = Uninstall(display);
        Click(display, "Yes");
        // Yes is followed by a box with an OK button, which must be clicked before the run is
        // expected to exit.
        Click(display, "OK");
        Assert.True(yes.WaitForExit(30000));
        Assert.Equal(0, yes.ExitCode);
        Assert.False(File.Exists(shortcut));
    }

    [Fact]
    public void OutOfRangePortFallsBackToTheDefault()
    {
        // 70000 is above the 65535 TCP port limit, so the shutdown is expected on 23567 instead.
        File.WriteAllText(Path.Combine(InstallDir, "data/port.txt"), "70000");
        Process service = Service(23567);

        Assert.True(Uninstall(null, "--silent").WaitForExit(60000));
        Assert.True(service.WaitForExit(5000), "the service on 23567 got no shutdown");
    }

    Process Uninstall(string? display, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", args.Prepend(InstallDir + "/BitCloneUninstaller.exe"));
        // Removing XDG_ variables leaves only the scratch HOME for the child to find its folders.
        foreach (string name in psi.Environment.Keys.Where(k => k.StartsWith("XDG_")).ToList()) psi.Environment.Remove(name);
        psi.Environment["HOME"] = Home;
        psi.Environment["PATH"] = Root + "/stubs:" + psi.Environment["PATH"];
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["DISPLAY"] = display;
        return Start(psi);
    }

    Process Service(int port)
    {
        Process service = Start("node", Root + "/stubs/server.js", port.ToString());
        // Waits up to 10 seconds for a TCP connect to succeed, so the uninstaller never starts
        // before the service listens.
        Assert.True(Eventually(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } }, 10));
        return service;
    }

    string Shortcut(string folder)
    {
        string path = Path.Combine(Home, folder, AppName + ".lnk");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    // xdotool can't match the boxes' Chinese titles, so a box is found by its button's window name.
    void Click(string display, string button)
    {
        string window = "";
        // The lambda assigns window, so the last search output survives the poll, which lasts up
        // to 30 seconds.
        Assert.True(Eventually(() => (window = Xdotool(display, "search", "--onlyvisible", "--name", "^" + button + "$")) != "", 30), "no " + button);
        // Several matches come one per line. Only the first is clicked, 5 pixels in from its
        // corner.
        Xdotool(display, "mousemove", "--window", window.Split('\n')[0], "5", "5", "click", "1");
    }

    string Xdotool(string display, params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true };
        psi.Environment["DISPLAY"] = display;
        using Process p = Process.Start(psi)!;
        return p.StandardOutput.ReadToEnd().Trim();
    }

    Process Start(string file, params string[] args) => Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true });

    Process Start(ProcessStartInfo psi)
    {
        started.Add(Process.Start(psi)!);
        return started[^1];
    }

    static bool Eventually(Func<bool> condition, int seconds)
    {
        // The condition runs at once, then every 100 ms until the limit, so 10 seconds gives about
        // 100 tries.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
            if (condition()) return true;
        return false;
    }

    static string FindRoot()
    {
        // Walks up from the output folder to the first ancestor holding stubs, which the src and
        // stubs paths build on.
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, so processes started through bash die too.
        foreach (Process p in started.Where(p => !p.HasExited)) p.Kill(true);
        Directory.Delete(scratch, true);
    }
}
