using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// One run of the launcher as a user has it installed: a copy of app/ in its own temp folder,
/// leaving out what the case lacks, run by Mono with its own HOME, user32 window folder and PATH.
/// </summary>
internal sealed class LauncherRun : IDisposable
{
    public const string LogPath = "/usr/share/BrainShell/logs/desktop-launcher.log";
    private static readonly string RepoRoot = FindRepoRoot();
    private readonly string root = Directory.CreateTempSubdirectory("launcher-").FullName;
    private readonly string pathVariable;
    public int ExitCode;
    public string Dialog = "";
    public string Log = "";

    /// <summary>
    /// python is the version whose bin folder comes first on PATH; without webView2 the fresh HOME
    /// has no WebView2 registration; leaveOut names what the copy of app/ lacks.
    /// </summary>
    public LauncherRun(string python, bool webView2, params string[] leaveOut)
    {
        Copy(Path.Combine(RepoRoot, "app"), App, leaveOut);
        Directory.CreateDirectory(Windows);
        Directory.CreateDirectory(Home);
        if (webView2) Copy(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono"), Path.Combine(Home, ".mono"), new string[0]);
        pathVariable = PythonBin(python) + ":" + Path.Combine(RepoRoot, ".tools") + ":/usr/bin:/bin";
    }

    public string App { get { return Path.Combine(root, "app"); } }
    public string Home { get { return Path.Combine(root, "home"); } }
    public string Windows { get { return Path.Combine(root, "windows"); } }

    public LauncherRun Run()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
        File.Delete(LogPath);
        ProcessStartInfo psi = Start("mono", Path.Combine(App, "DesktopLauncher.exe"));
        psi.RedirectStandardError = true;
        using (Process process = Process.Start(psi))
        {
            Dialog = process.StandardError.ReadToEnd();
            process.WaitForExit();
            ExitCode = process.ExitCode;
        }
        Log = File.ReadAllText(LogPath);
        return this;
    }

    /// <summary>Starts the panel stand-in as the launcher would and waits for its two windows.</summary>
    public void StartPanel()
    {
        Process.Start(Start("python", "-m brainshell_native.desktop")).Dispose();
        for (int i = 0; i < 100 && Directory.GetFiles(Windows).Length < 2; i++) Thread.Sleep(100);
    }

    public string Window(string kind)
    {
        return File.ReadAllText(Directory.GetFiles(Windows, "*." + kind)[0]);
    }

    /// <summary>Ends the panel that the run started, by the pid in its window file's name.</summary>
    public void Dispose()
    {
        foreach (string tray in Directory.GetFiles(Windows, "*.tray"))
        {
            try { Process.GetProcessById(int.Parse(Path.GetFileNameWithoutExtension(tray))).Kill(); }
            catch (ArgumentException) { }
        }
        Directory.Delete(root, true);
    }

    private ProcessStartInfo Start(string exe, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
        psi.WorkingDirectory = App;
        psi.Environment["HOME"] = Home;
        psi.Environment["USER32_WINDOWS_DIR"] = Windows;
        psi.Environment["PATH"] = pathVariable;
        psi.Environment["MONO_IOMAP"] = "all";
        psi.Environment["PIP_INDEX_URL"] = "http://127.0.0.1:9/simple";
        psi.Environment["PIP_RETRIES"] = "0";
        psi.Environment["PIP_CONFIG_FILE"] = "/dev/null";
        psi.Environment.Remove("PIP_FIND_LINKS");
        return psi;
    }

    /// <summary>The bin folder of the machine's Python of that version.</summary>
    public static string PythonBin(string version)
    {
        return Command("pyenv", "prefix " + version).Trim() + "/bin";
    }

    public static string Command(string exe, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(exe, args);
        psi.RedirectStandardOutput = true;
        using (Process process = Process.Start(psi))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    private static void Copy(string from, string to, string[] leaveOut)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string dir in Directory.GetDirectories(from))
        {
            if (Array.IndexOf(leaveOut, Path.GetFileName(dir)) < 0) Copy(dir, Path.Combine(to, Path.GetFileName(dir)), leaveOut);
        }
    }

    private static string FindRepoRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "setup.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return dir;
    }
}
