/*
 * Drives the launcher end to end through LauncherRun. Each test builds a fresh install with a
 * chosen Python first on PATH, with or without the WebView2 registration and with some app folders
 * left out. It then runs the launcher and checks its exit code, log, stderr dialog and the files
 * it leaves. Run deletes the shared log before launching, and Dispose kills any panel named by a
 * tray window file, then removes the temp folder.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// Each job of the launcher, run as the program itself joins it, then the branches it rests on.
/// One class, so that the runs, which share the launcher's log, go one at a time.
/// </summary>
public class LauncherTests
{
    [Fact]
    public void StartsThePanelAfterInstallingItsPackagesOfflineForTheUser()
    {
        using (LauncherRun run = new LauncherRun("3.12", true).Run())
        {
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Successfully installed", run.Log);
            Assert.Contains("desktop stdout: desktop panel stand-in runs", run.Log);
            Assert.Contains("desktop process started.", run.Log);
            // The package lands in the run's own HOME user site, so the install used that HOME
            // rather than the machine's.
            Assert.True(File.Exists(Path.Combine(run.Home, ".local/lib/python3.12/site-packages/webview.py")));
        }
    }

    [Fact]
    public void RaisesARunningPanelWithoutLookingForPython()
    {
        using (LauncherRun run = new LauncherRun("3.11", true))
        {
            // The panel must be up before Run so its two window files exist; with 3.11 first on
            // PATH, any Python lookup would be logged, so a log without "Python" shows the lookup
            // was skipped.
            run.StartPanel();
            run.Run();
            Assert.Equal(0, run.ExitCode);
            Assert.DoesNotContain("Python", run.Log);
            Assert.Contains("message 1045 0 0", run.Window("tray"));
            Assert.Contains("show 9\nforeground", run.Window("panel"));
        }
    }

    [Fact]
    public void RunsTheInstallerThenFailsWhenPython312IsStillMissing()
    {
        using (LauncherRun run = new LauncherRun("3.11", true).Run())
        {
            Assert.Equal(1, run.ExitCode);
            // Singleline lets .* cross lines, so this checks the order: missing Python, then the
            // installer run with DesktopOnly, then its exit code.
            Assert.Matches(new Regex("Python 3.12 not found.*DesktopOnly=True.*bootstrap exit rc=0", RegexOptions.Singleline), run.Log);
            Assert.StartsWith("BrainShell: 未找到 Python 3.12", run.Dialog);
        }
    }

    [Fact]
    public void RunsTheInstallerThenFailsWhenTheWebView2RuntimeIsStillMissing()
    {
        // Without webView2 the run's HOME gets no copy of .mono.
        using (LauncherRun run = new LauncherRun("3.12", false).Run())
        {
            Assert.Equal(1, run.ExitCode);
            Assert.Matches(new Regex("WebView2 runtime not found.*DesktopOnly=True.*bootstrap exit rc=0", RegexOptions.Singleline), run.Log);
            Assert.StartsWith("BrainShell: 未检测到 Microsoft Edge WebView2 Runtime", run.Dialog);
        }
    }

    [Fact]
    public void FailsWhenNoWheelFolderHasThePackagesAndTheIndexIsOut()
    {
        // With wheelhouse left out, pip can only reach the index that LauncherRun sets, so the
        // install fails.
        using (LauncherRun run = new LauncherRun("3.12", true, "wheelhouse").Run())
        {
            Assert.Equal(1, run.ExitCode);
            Assert.DoesNotContain("offline pip install", run.Log);
            Assert.Contains("pip install pywebview failed", run.Log);
            Assert.StartsWith("BrainShell: 桌面依赖 pywebview 安装失败", run.Dialog);
        }
    }

    [Fact]
    public void ChoosesTheCapabilityVenvFirstAndInstallsIntoItWithoutUser()
    {
        // The venv sits at a fixed path outside the run's temp folder, so the finally block must
        // delete it or later tests would pick it up.
        string venv = "/usr/share/BrainShell/venvs/capability";
        try
        {
            LauncherRun.Command(LauncherRun.PythonBin("3.12") + "/python", "-m venv " + venv);
            Directory.CreateDirectory(venv + "/Scripts");
            // Points the Windows-style Scripts/python.exe path at the venv's real interpreter.
            File.CreateSymbolicLink(venv + "/Scripts/python.exe", "../bin/python");
            using (LauncherRun run = new LauncherRun("3.12", true).Run())
            {
                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Using Python command: /usr/share/BrainShell\\venvs\\capability\\Scripts\\python.exe", run.Log);
                Assert.True(File.Exists(venv + "/lib/python3.12/site-packages/webview.py"));
                // No .local folder means nothing was installed with --user.
                Assert.False(Directory.Exists(Path.Combine(run.Home, ".local")));
            }
        }
        finally
        {
            Directory.Delete("/usr/share/BrainShell/venvs", true);
        }
    }

    [Fact]
    public void ShowsTheDialogAndPassesOnThePanelsExitCodeWhenItEndsAtOnce()
    {
        // Leaving out brainshell_native makes the panel exit at once with rc 1, which the launcher
        // returns.
        using (LauncherRun run = new LauncherRun("3.12", true, "brainshell_native").Run())
        {
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("desktop process exited quickly rc=1", run.Log);
            Assert.StartsWith("BrainShell: BrainShell 控制面板启动失败", run.Dialog);
        }
    }
}
