using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Qytravo's jobs through Program itself. One class, so the tests run in turn: they share the
/// single-instance mutex, the registry and the environment.
/// </summary>
public class ProgramTests : IDisposable {
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Qytravo";
    // Mono reads these on every call, so the install folder, shortcuts and offer flag land in the sandbox.
    private static readonly string[] Redirected = { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DESKTOP_DIR" };
    private readonly string sandbox = Path.Combine(Path.GetTempPath(), "qytravo-" + Guid.NewGuid());
    // The test host's base folder has no trailing separator, unlike an exe's.
    private readonly string exeDir = AppDomain.CurrentDomain.BaseDirectory;

    public ProgramTests() {
        foreach (string name in Redirected) Environment.SetEnvironmentVariable(name, Path.Combine(sandbox, name));
        Directory.CreateDirectory(sandbox);
    }

    public void Dispose() {
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Directory.Delete(sandbox, true);
    }

    private static object Call(string name, params object[] args) {
        return typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }

    /// <summary>Starts Program.Main on its own UI thread, as a start of the program would.</summary>
    private static Thread Start(params string[] args) {
        Thread ui = new Thread(() => Call("Main", (object)args)) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        return ui;
    }

    /// <summary>The window once shown; with handoff, second starts signal it until it is.</summary>
    private static Form WaitForWindow(bool handoff) {
        for (int i = 0; i < 100; i++) {
            Form window = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (window != null && window.Visible) return window;
            // A second start only signals; a signal sent before the listener exists is lost.
            if (handoff) Call("Main", (object)new[] { "--background" });
            Thread.Sleep(100);
        }
        throw new TimeoutException("no window shown");
    }

    private static void Close(Form window, Thread ui) {
        window.Invoke(new MethodInvoker(window.Close));
        Assert.True(ui.Join(10000), "closing the window did not end the program");
    }

    [Fact]
    public void SteamStartShowsTheExeFolderWithoutPrompts() {
        Thread ui = Start("--steam", "--project", Path.Combine(sandbox, "missing"));
        Form window = WaitForWindow(false);
        Assert.Equal(exeDir, window.Controls[0].Text);
        Close(window, ui);
    }

    [Fact]
    public void BackgroundStartStaysHiddenUntilASecondStartHandsOff() {
        Thread ui = Start("--background", "--project", sandbox);
        Thread.Sleep(1000);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Visible);
        Form window = WaitForWindow(true);
        Assert.Equal(sandbox, window.Controls[0].Text);
        Close(window, ui);
    }

    [Fact]
    public void InstallRegistersTheCopyAndQuietUninstallRemovesIt() {
        InstallUtil.SuppressDialogs = true;
        string target = InstallUtil.DefaultInstallDir;
        Assert.True(InstallUtil.InstallApp(target, target, true, true, true));
        string exe = Path.Combine(target, "Qytravo.exe");
        Assert.True(File.Exists(exe));
        string desktop = Path.Combine(sandbox, "XDG_DESKTOP_DIR", "Qytravo.url");
        string startMenu = Path.Combine(sandbox, "XDG_CONFIG_HOME", "Microsoft", "Windows", "Start Menu", "Programs", "Qytravo.url");
        foreach (string shortcut in new[] { desktop, startMenu })
            Assert.Contains("URL=" + new Uri(exe).AbsoluteUri, File.ReadAllText(shortcut));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
            Assert.Equal("\"" + exe + "\" --uninstall --quiet", k.GetValue("QuietUninstallString"));
        // This copy is not the installed one.
        Assert.False((bool)Call("IsInstalledLocation"));

        Call("Main", (object)new[] { "--uninstall", "--quiet" });
        Assert.False(Directory.Exists(target) || File.Exists(desktop) || File.Exists(startMenu));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));

        // A folder that can't be made fails the install, so Program runs portable.
        File.WriteAllText(target, "");
        Assert.False(InstallUtil.InstallApp(target, target, false, false, false));
    }

    [Fact]
    public void InstalledOrDeclinedCopyIsNotOfferedInstall() {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            k.SetValue("InstallLocation", exeDir + Path.DirectorySeparatorChar);
        Assert.True((bool)Call("IsInstalledLocation"));
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey);

        Assert.False((bool)Call("InstallOfferDeclined"));
        Call("RememberInstallOfferDeclined");
        Assert.True((bool)Call("InstallOfferDeclined"));
    }

    [Fact]
    public void TemporaryLocationIsTheTempFolderButNotASiblingWithItsPrefix() {
        Environment.SetEnvironmentVariable("TEMP", Path.GetDirectoryName(exeDir));
        Assert.True((bool)Call("IsTemporaryLocation"));
        Environment.SetEnvironmentVariable("TEMP", exeDir.Substring(0, exeDir.Length - 1));
        Assert.False((bool)Call("IsTemporaryLocation"));
    }
}
