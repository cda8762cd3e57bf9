/*
 * Uninstalls the application from the folder this executable runs in. Main shows an optional
 * confirmation, then asks the local service to shut down over HTTP and force-stops leftover
 * processes whose command lines mention that folder. It then deletes the desktop and Start Menu
 * shortcuts and the per-user uninstall registry key, and leaves removal of the folder to a delayed
 * cmd.exe. Each step swallows its own exceptions, so one failure doesn't stop later steps.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

internal class BitCloneUninstaller
{
    const string AppName = "比特浏览器-复刻版";
    /// <summary>
    /// Every path, the process filter and the final folder delete are derived from this base
    /// directory.
    /// </summary>
    static string InstallDir = AppDomain.CurrentDomain.BaseDirectory;

    static void StopService()
    {
        // If port.txt is missing, both entries are 23567 and the same request is sent twice; each
        // POST waits at most 1.5 s and failures are ignored.
        int[] ports = new int[] { ReadPort(), 23567 };
        foreach (int port in ports)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/shutdown");
                req.Method = "POST";
                req.Timeout = 1500;
                using (req.GetResponse()) { }
            }
            catch { }
        }
    }

    static int ReadPort()
    {
        try
        {
            string p = Path.Combine(InstallDir, "data", "port.txt");
            int v;
            // Only a value in 1..65535 is accepted: " 8080\n" gives 8080, while "70000" or "abc"
            // falls back to 23567.
            if (File.Exists(p) && int.TryParse(File.ReadAllText(p).Trim(), out v) && v > 0 && v < 65536) return v;
        }
        catch { }
        return 23567;
    }

    static void KillAppProcesses()
    {
        // Quotes are doubled because the path is spliced into single-quoted PowerShell -like
        // patterns; trimming the trailing backslash lets "C:\App" match with or without a
        // separator after it.
        string dir = InstallDir.TrimEnd('\\').Replace("'", "''");
        // Runs two passes: the first stops the listed process names whose command line contains
        // the folder, and the second stops node processes running server.js from it.
        string script =
            "Get-CimInstance Win32_Process -Filter \\\"Name='chrome.exe' or Name='chrome_proxy.exe' or Name='比特浏览器.exe' or Name='node.exe'\\\" -ErrorAction SilentlyContinue | " +
            "Where-Object { $_.CommandLine -like '*" + dir + "*' } | " +
            "ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }; " +
            "Get-CimInstance Win32_Process -Filter \\\"Name='node.exe'\\\" -ErrorAction SilentlyContinue | " +
            "Where-Object { $_.CommandLine -like '*server.js*' -and $_.CommandLine -like '*" + dir + "*' } | " +
            "ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }";
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"");
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = false;
            Process p = Process.Start(psi);
            // Waits up to 8 s for PowerShell; whether any process was actually stopped is not
            // checked.
            if (p != null) p.WaitForExit(8000);
        }
        catch { }
    }

    static List<string> GetDesktopPaths()
    {
        List<string> list = new List<string>();
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string docDesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string[] candidates = new string[]
        {
            Path.Combine(home, "OneDrive", "Desktop"),
            Path.Combine(home, "OneDrive", "桌面"),
            docDesktop,
            Path.Combine(home, "Desktop"),
            Path.Combine(home, "桌面")
        };
        foreach (string p in candidates)
        {
            if (!String.IsNullOrEmpty(p) && Directory.Exists(p) && !list.Contains(p)) list.Add(p);
        }
        // When no candidate folder exists, the DesktopDirectory path is still returned so callers
        // have one folder to try.
        if (list.Count == 0) list.Add(docDesktop);
        return list;
    }

    static void RemoveShortcuts()
    {
        // Each folder is tried separately, so one locked shortcut doesn't block the others.
        foreach (string dir in GetDesktopPaths())
        {
            try
            {
                string lnk = Path.Combine(dir, AppName + ".lnk");
                if (File.Exists(lnk)) File.Delete(lnk);
            }
            catch { }
        }
        try
        {
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Start Menu\Programs");
            string lnk = Path.Combine(programs, AppName + ".lnk");
            if (File.Exists(lnk)) File.Delete(lnk);
        }
        catch { }
    }

    static void RemoveRegistry()
    {
        try
        {
            string subKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;
            // The key is opened first so that a missing key is skipped rather than deleted.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(subKey))
            { if (k != null) Registry.CurrentUser.DeleteSubKeyTree(subKey); }
        }
        catch { }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Only an exact "--silent" first argument suppresses both dialogs.
        bool silent = args != null && args.Length > 0 && args[0] == "--silent";
        if (!silent)
        {
            DialogResult r = MessageBox.Show("确定要卸载「比特浏览器 本地复刻版」吗？\n\n将删除程序文件、桌面快捷方式与本地数据。", "卸载确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return 0;
        }
        StopService();
        Thread.Sleep(800);
        KillAppProcesses();
        Thread.Sleep(500);
        RemoveShortcuts();
        RemoveRegistry();
        try
        {
            // The 3 s timeout lets this process exit and release its executable before rd deletes
            // the folder tree; the working directory is set to the temp folder so cmd doesn't hold
            // the install folder open.
            string cmd = "timeout /t 3 /nobreak >nul & rd /s /q \"" + InstallDir.TrimEnd('\\') + "\"";
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c " + cmd);
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetTempPath();
            Process.Start(psi);
        }
        catch { }
        if (!silent) MessageBox.Show("卸载完成。", "比特浏览器", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Returns 0 both after a cancelled confirmation and after uninstalling.
        return 0;
    }
}
