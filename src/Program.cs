/*
 * Starts a Python-based desktop control panel on Windows, or brings an already running one to the
 * front. Main first looks for a running instance through its tray window. If none answers, it
 * finds a Python 3.12 interpreter, makes sure the desktop packages import, checks for the WebView2
 * runtime, and then starts the desktop module as a hidden child process. When Python or WebView2
 * is missing, a PowerShell bootstrap script runs under a machine-wide mutex and the check is
 * repeated. Every child gets a PATH rebuilt from the registry, and all steps and child output go
 * to one log file chosen once at start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal static class Program
{
    private const string AppName = "BrainShell";
    /// <summary>
    /// Names the EdgeUpdate client key whose pv value HasWebView2RegistryValue reads to detect the
    /// runtime.
    /// </summary>
    private const string WebView2ClientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    /// <summary>
    /// FindWindow needs this class and the title below to match exactly; if either differs, no
    /// running instance is found and a second one is launched.
    /// </summary>
    private const string TrayWindowClass = "BrainShellTrayWnd";
    private const string TrayWindowTitle = "BrainShellTray";
    /// <summary>
    /// Matched with a null class, so the panel window is found by its title alone.
    /// </summary>
    private const string PanelWindowTitle = "BrainShell — 控制面板";
    private const int WM_USER = 0x0400;
    /// <summary>
    /// Posted to the tray window to ask for the panel; it lies in the WM_USER range, so it means
    /// something only to a window that handles it.
    /// </summary>
    private const int WM_HERMES_SHOW_PANEL = WM_USER + 21;
    /// <summary>
    /// Keeps a reference to the desktop process when it is still running after StartDesktop's
    /// five-second wait.
    /// </summary>
    private static readonly System.Collections.Generic.List<Process> DesktopProcesses = new System.Collections.Generic.List<Process>();
    private static readonly object LogLock = new object();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(IntPtr hWnd, string text, string caption, int type);

    /// <summary>
    /// Returns 0 when an existing instance was signalled or the desktop started. It returns 1 on a
    /// launcher failure, or the desktop's own non-zero exit code if the desktop failed within five
    /// seconds. Every failure path shows a message box through Fail before returning.
    /// </summary>
    [STAThread]
    private static int Main()
    {
        // BaseDirectory ends with a separator; trimming it keeps the logged directory and the
        // quoted cd hint free of a trailing backslash.
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Resolved first so that every later step, including the single-instance check, writes to
        // the same file.
        string logPath = ResolveLogPath();
        Log(logPath, "==== launcher start dir=" + dir + " ====");
        // A running desktop takes the request, so nothing is checked or installed.
        if (TrySignalExistingDesktop(logPath)) return 0;

        try
        {
            PythonCommand python = ResolvePython(logPath);
            if (python == null)
            {
                Log(logPath, "Python 3.12 not found; running desktop bootstrap.");
                // The bootstrap may install Python, so resolution runs again; if the script is
                // missing or the lock times out, the retry simply finds nothing new.
                RunBootstrap(dir, logPath);
                python = ResolvePython(logPath);
            }
            if (python == null)
            {
                Fail(logPath, "未找到 Python 3.12，且自动安装未成功。\r\n\r\n安装器会优先使用 MSI 内置/ProgramData 缓存/OSS vendor 中的 Python 3.12 安装包。\r\n\r\n请查看日志：\r\n" + logPath + "\r\n\r\n也可以手动运行：\r\ncd \"" + dir + "\"\r\n.\\brainshell.cmd install");
                return 1;
            }
            // A failure here ends the launch without running the bootstrap, which is only tried
            // for missing Python or WebView2.
            if (!EnsureDesktopPythonDependencies(python, dir, logPath))
            {
                Fail(logPath, "桌面依赖 pywebview 安装失败，控制面板无法启动。\r\n\r\n请查看日志：\r\n" + logPath);
                return 1;
            }
            if (!IsWebView2RuntimeInstalled())
            {
                Log(logPath, "WebView2 runtime not found; running desktop bootstrap.");
                // When Python was also missing at first, this is a second bootstrap run in the
                // same launch.
                RunBootstrap(dir, logPath);
                if (!IsWebView2RuntimeInstalled())
                {
                    Fail(logPath, "未检测到 Microsoft Edge WebView2 Runtime，控制面板无法启动。\r\n\r\n请查看日志：\r\n" + logPath + "\r\n\r\n可手动安装：winget install Microsoft.EdgeWebView2Runtime");
                    return 1;
                }
            }
            return StartDesktop(python, dir, logPath);
        }
        catch (Exception ex)
        {
            // The log gets the full exception text, including the stack trace, while the dialog
            // shows only the message.
            Log(logPath, "Unhandled launcher error: " + ex);
            Fail(logPath, "BrainShell 启动器异常：" + ex.Message + "\r\n\r\n日志：\r\n" + logPath);
            return 1;
        }
    }

    /// <summary>
    /// Returns false at once when no tray window exists, even if a panel window is open. Otherwise
    /// it returns true if the post succeeded or the panel window was found and raised. Any
    /// exception is logged and treated as no running instance.
    /// </summary>
    private static bool TrySignalExistingDesktop(string logPath)
    {
        try
        {
            IntPtr tray = FindWindow(TrayWindowClass, TrayWindowTitle);
            if (tray == IntPtr.Zero) return false;
            bool ok = PostMessage(tray, WM_HERMES_SHOW_PANEL, IntPtr.Zero, IntPtr.Zero);
            // Raising the panel directly counts as success even if the post failed.
            IntPtr panel = FindWindow(null, PanelWindowTitle);
            if (panel != IntPtr.Zero)
            {
                ShowWindowAsync(panel, 9);
                SetForegroundWindow(panel);
                ok = true;
            }
            Log(logPath, "existing desktop instance signaled: " + ok);
            return ok;
        }
        catch (Exception ex)
        {
            Log(logPath, "existing desktop signal failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Tries each candidate in order and returns the first whose interpreter exits 0 on a check
    /// that passes only for version 3.12 exactly; returns null when none does. Candidates ending in
    /// .exe are skipped when the file is absent, while bare commands such as py and python are left
    /// to PATH lookup. A failed start of those comes back as -1 from RunAndWait.
    /// </summary>
    private static PythonCommand ResolvePython(string logPath)
    {
        string code = "-c \"import sys; raise SystemExit(0 if sys.version_info[:2] == (3, 12) else 1)\"";
        string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // The ProgramData virtual environment is tried first and is the only candidate marked as a
        // virtual environment, which later drops --user from pip installs.
        PythonCommand[] candidates = new[]
        {
            new PythonCommand(Path.Combine(commonAppData, "BrainShell\\venvs\\capability\\Scripts\\python.exe"), "", true),
            new PythonCommand("py", "-3.12"),
            new PythonCommand("C:\\Python312\\python.exe", ""),
            new PythonCommand(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs\\Python\\Python312\\python.exe"), ""),
            new PythonCommand("C:\\Program Files\\Python312\\python.exe", ""),
            new PythonCommand("python", ""),
        };
        foreach (PythonCommand candidate in candidates)
        {
            if (candidate.Exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !File.Exists(candidate.Exe)) continue;
            // Output is not logged here, so probing several interpreters doesn't flood the log;
            // for py, Args turns the code into "-3.12 -c ...".
            int rc = RunAndWait(candidate.Exe, candidate.Args(code), AppDomain.CurrentDomain.BaseDirectory, logPath, false);
            if (rc == 0)
            {
                Log(logPath, "Using Python command: " + candidate.Exe + " " + candidate.Prefix);
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Succeeds only if the import check passes, either at once or after an install. An offline
    /// install from local wheel folders is tried first; if it fails, a second install that may
    /// reach the package index runs with the same folders offered. Each successful install is
    /// confirmed by rerunning the import check.
    /// </summary>
    private static bool EnsureDesktopPythonDependencies(PythonCommand python, string dir, string logPath)
    {
        string importCheck = "-c \"import webview, pydantic_settings; from typing_extensions import sentinel; raise SystemExit(0)\"";
        if (RunAndWait(python.Exe, python.Args(importCheck), dir, logPath, true) == 0)
        {
            Log(logPath, "desktop Python dependencies import ok.");
            return true;
        }

        Log(logPath, "desktop Python dependencies missing; installing them.");
        // The ensurepip result is ignored; if pip is still missing, the install steps below fail
        // instead.
        RunAndWait(python.Exe, python.Args("-m ensurepip --upgrade"), dir, logPath, true);
        string findLinks = BuildWheelFindLinksArgs(dir);
        // With no local wheels the offline attempt is skipped and findLinks stays empty, so the
        // fallback command carries no --find-links.
        if (!string.IsNullOrEmpty(findLinks))
        {
            // Outside a virtual environment packages go to the user site; pip inside a virtual
            // environment rejects --user.
            string offlineUserFlag = python.IsVirtualEnvironment ? "" : "--user ";
            string offline = "-m pip install " + offlineUserFlag + "--upgrade --no-index " + findLinks + " \"pywebview>=5.0\" \"pydantic-settings>=2.0\" \"typing-extensions>=4.16.0\"";
            int offlineRc = RunAndWait(python.Exe, python.Args(offline), dir, logPath, true);
            if (offlineRc == 0)
            {
                // An offline install that succeeds but still fails the import check returns false
                // here without trying online.
                return RunAndWait(python.Exe, python.Args(importCheck), dir, logPath, true) == 0;
            }
            Log(logPath, "offline pip install pywebview failed rc=" + offlineRc + "; retrying with online fallback.");
        }
        string userFlag = python.IsVirtualEnvironment ? "" : "--user ";
        string install = "-m pip install " + userFlag + "--upgrade " + findLinks + " \"pywebview>=5.0\" \"pydantic-settings>=2.0\" \"typing-extensions>=4.16.0\"";
        int rc = RunAndWait(python.Exe, python.Args(install), dir, logPath, true);
        if (rc != 0)
        {
            Log(logPath, "pip install pywebview failed rc=" + rc);
            return false;
        }
        return RunAndWait(python.Exe, python.Args(importCheck), dir, logPath, true) == 0;
    }

    /// <summary>
    /// Adds one --find-links option, prefixed with a space, for each folder that exists and holds
    /// at least one .whl file. For example, if only dir\wheelhouse qualifies, the result is '
    /// --find-links "…\wheelhouse"'. Unreadable folders are skipped, and the result is empty when
    /// none qualify.
    /// </summary>
    private static string BuildWheelFindLinksArgs(string dir)
    {
        string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        string[] dirs = new[]
        {
            Path.Combine(dir, "wheelhouse"),
            Path.Combine(dir, "vendor", "wheels"),
            Path.Combine(programData, AppName, "vendor", "wheels"),
        };
        string result = "";
        foreach (string d in dirs)
        {
            try
            {
                if (Directory.Exists(d) && Directory.GetFiles(d, "*.whl").Length > 0)
                {
                    result += " --find-links " + QuoteArg(d);
                }
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// Runs the bootstrap script with -DesktopOnly while holding a global named mutex, so launchers
    /// started together don't install prerequisites at the same time. A waiting launcher gets the
    /// lock within ten minutes and then runs the script itself. Nothing is returned; callers find
    /// out by checking again.
    /// </summary>
    private static void RunBootstrap(string dir, string logPath)
    {
        string script = Path.Combine(dir, "scripts", "bootstrap-windows.ps1");
        if (!File.Exists(script)) { Log(logPath, "bootstrap script missing: " + script); return; }
        using (Mutex mutex = new Mutex(false, "Global\\BrainShellBootstrapPrerequisites"))
        {
            bool owned = false;
            bool abandoned = false;
            try
            {
                try
                {
                    owned = mutex.WaitOne(TimeSpan.FromMinutes(10));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex still grants ownership, so a launcher killed mid-install
                    // doesn't block the next one; the log notes it.
                    owned = true;
                    abandoned = true;
                }
                if (!owned)
                {
                    Log(logPath, "bootstrap lock timed out; another launcher may still be installing prerequisites.");
                    return;
                }
                string args = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArg(script) + " -DesktopOnly";
                int rc = RunAndWait("powershell.exe", args, dir, logPath, true);
                Log(logPath, "bootstrap exit rc=" + rc + (abandoned ? " after abandoned lock" : ""));
            }
            finally
            {
                // Released only when owned, because ReleaseMutex on an unowned mutex throws.
                if (owned) try { mutex.ReleaseMutex(); } catch { }
            }
        }
    }

    /// <summary>
    /// Starts the desktop module hidden, with its output piped into the log, then waits five
    /// seconds. An exit with 0 in that time counts as done, and a non-zero code is shown and
    /// returned. If the process is still running, it is kept in DesktopProcesses and 0 is returned
    /// without waiting further.
    /// </summary>
    private static int StartDesktop(PythonCommand python, string dir, string logPath)
    {
        ProcessStartInfo psi = new ProcessStartInfo(python.Exe, python.Args("-m brainshell_native.desktop"));
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        ApplyFreshPath(psi);

        Process process = new Process();
        process.StartInfo = psi;
        process.OutputDataReceived += (sender, args) => { if (args.Data != null) Log(logPath, "desktop stdout: " + args.Data); };
        process.ErrorDataReceived += (sender, args) => { if (args.Data != null) Log(logPath, "desktop stderr: " + args.Data); };

        try
        {
            if (!process.Start()) { Fail(logPath, "无法启动桌面进程。\r\n\r\n日志：\r\n" + logPath); return 1; }
            // Reading begins right after Start so the child can't stall on full stdout or stderr
            // pipes.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        catch (Exception ex)
        {
            Log(logPath, "desktop process start failed: " + ex.Message);
            Fail(logPath, "无法启动桌面进程。\r\n\r\n日志：\r\n" + logPath);
            return 1;
        }
        if (process.WaitForExit(5000))
        {
            int rc = process.ExitCode;
            Log(logPath, "desktop process exited quickly rc=" + rc);
            process.Dispose();
            if (rc != 0)
            {
                Fail(logPath, "BrainShell 控制面板启动失败。\r\n\r\n请查看日志：\r\n" + logPath);
                return rc;
            }
        }
        else
        {
            DesktopProcesses.Add(process);
            Log(logPath, "desktop process started.");
        }
        return 0;
    }

    /// <summary>
    /// Returns the exit code, or -1 if the command could not be started or threw; the failure is
    /// logged only when logOutput is set. With logOutput, each line of stdout and stderr goes to
    /// the log unprefixed; without it, output is not redirected.
    /// </summary>
    private static int RunAndWait(string exe, string args, string dir, string logPath, bool logOutput)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = logOutput;
            psi.RedirectStandardError = logOutput;
            ApplyFreshPath(psi);
            using (Process process = new Process())
            {
                process.StartInfo = psi;
                if (logOutput)
                {
                    process.OutputDataReceived += (sender, e) => { if (e.Data != null) Log(logPath, e.Data); };
                    process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Log(logPath, e.Data); };
                }
                process.Start();
                if (logOutput) { process.BeginOutputReadLine(); process.BeginErrorReadLine(); }
                // An untimed WaitForExit also waits for the asynchronous readers to finish, so all
                // output is logged before the exit code is read.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            if (logOutput) Log(logPath, "command failed: " + exe + " " + args + " :: " + ex.Message);
            return -1;
        }
    }

    /// <summary>
    /// Rebuilds the child's PATH as machine, then user, then the launcher's own PATH, so tools the
    /// bootstrap just installed are found despite the PATH this process inherited. Entries may
    /// repeat, with the registry values searched first. Any error leaves the inherited PATH in
    /// place.
    /// </summary>
    private static void ApplyFreshPath(ProcessStartInfo psi)
    {
        try
        {
            string machinePath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine) ?? "";
            string userPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? "";
            string processPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            psi.EnvironmentVariables["PATH"] = machinePath + ";" + userPath + ";" + processPath;
        }
        catch { }
    }

    /// <summary>
    /// Checks machine and user registrations in both registry views, then falls back to the
    /// EdgeWebView folder under either Program Files.
    /// </summary>
    private static bool IsWebView2RuntimeInstalled()
    {
        if (HasWebView2RegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)) return true;
        if (HasWebView2RegistryValue(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32)) return true;
        if (HasWebView2RegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64)) return true;
        if (HasWebView2RegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32)) return true;
        string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return Directory.Exists(Path.Combine(programFilesX86, "Microsoft\\EdgeWebView\\Application")) ||
               Directory.Exists(Path.Combine(programFiles, "Microsoft\\EdgeWebView\\Application"));
    }

    /// <summary>
    /// True only when the client key exists and its pv value is non-empty; a missing key, a missing
    /// value or an access error gives false.
    /// </summary>
    private static bool HasWebView2RegistryValue(Microsoft.Win32.RegistryHive hive, Microsoft.Win32.RegistryView view)
    {
        try
        {
            using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
            using (Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\" + WebView2ClientGuid))
            {
                if (key == null) return false;
                object version = key.GetValue("pv");
                return version != null && !string.IsNullOrEmpty(version.ToString());
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Picks the first of ProgramData, LocalAppData and the temp folder where a BrainShell\logs
    /// folder can be created and a test file written and deleted. If all three fail, it falls back
    /// to an untested flat file in the temp folder.
    /// </summary>
    private static string ResolveLogPath()
    {
        string[] roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Path.GetTempPath(),
        };
        foreach (string root in roots)
        {
            try
            {
                string logDir = Path.Combine(Path.Combine(root, AppName), "logs");
                Directory.CreateDirectory(logDir);
                string tmp = Path.Combine(logDir, ".write-test");
                File.WriteAllText(tmp, "ok");
                File.Delete(tmp);
                return Path.Combine(logDir, "desktop-launcher.log");
            }
            catch { }
        }
        return Path.Combine(Path.GetTempPath(), AppName + ".desktop-launcher.log");
    }

    private static void Log(string logPath, string message)
    {
        // Logging never throws, so a locked or unwritable log file can't abort the launch.
        // The lock keeps the main thread and the output reader threads from finding the file open
        // in each other.
        lock (LogLock)
        {
            try { File.AppendAllText(logPath, DateTime.Now.ToString("u") + "  " + message + "\r\n"); }
            catch { }
        }
    }

    /// <summary>
    /// Logs the message on one line, with each CRLF replaced by " | ", then shows the full text in
    /// a blocking message box, so the caller returns only after the user closes it.
    /// </summary>
    private static void Fail(string logPath, string message)
    {
        Log(logPath, message.Replace("\r\n", " | "));
        MessageBox(IntPtr.Zero, message, AppName, 0x1010);
    }

    private static string QuoteArg(string value)
    {
        // Escapes embedded quotes with a backslash and wraps the result in quotes; for example,
        // C:\a b becomes "C:\a b".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Pairs an executable with a prefix that Args puts before every argument string. For py with
    /// -3.12, Args("-m pip") gives "-3.12 -m pip"; with an empty prefix the string is unchanged.
    /// </summary>
    private sealed class PythonCommand
    {
        public string Exe;
        public string Prefix;
        /// <summary>
        /// Set only for the ProgramData venv candidate; decides whether pip installs add --user.
        /// </summary>
        public bool IsVirtualEnvironment;
        public PythonCommand(string exe, string prefix, bool isVirtualEnvironment = false) { Exe = exe; Prefix = prefix; IsVirtualEnvironment = isVirtualEnvironment; }
        public string Args(string args) { return string.IsNullOrEmpty(Prefix) ? args : Prefix + " " + args; }
    }
}
