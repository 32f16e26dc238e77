using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Per-user install and uninstall: copies the app folder, writes the shortcuts and the Uninstall entry.
/// </summary>
internal static class InstallUtil {
    /// <summary>HKCU key of the Uninstall entry; Program.IsInstalledLocation reads InstallLocation from it.</summary>
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Qytravo";

    /// <summary>While true, InstallUtil shows no message box.</summary>
    internal static bool SuppressDialogs;

    /// <summary>Per-user folder, since the Uninstall entry lives under HKCU.</summary>
    internal static string DefaultInstallDir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Qytravo"); }
    }

    // A .lnk needs the Windows shell's COM; an Internet shortcut opens the exe the same way.
    private static string DesktopShortcut {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Qytravo.url"); }
    }

    // What SpecialFolder.Programs gives on Windows; under Mono that one is empty.
    private static string StartMenuShortcut {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Qytravo.url"); }
    }

    /// <summary>Copies the running copy's folder into installDir and registers it. False = failed (and said so).</summary>
    internal static bool InstallApp(string installDir, string workingDir, bool desktopShortcut, bool startMenuShortcut, bool uninstallEntry) {
        try {
            // Full path: Program compares InstallLocation with the exe's folder.
            installDir = Path.GetFullPath(installDir);
            CopyDir(AppDomain.CurrentDomain.BaseDirectory, installDir);
            string exe = Path.Combine(installDir, "Qytravo.exe");
            if (desktopShortcut) WriteShortcut(DesktopShortcut, exe, workingDir);
            if (startMenuShortcut) WriteShortcut(StartMenuShortcut, exe, workingDir);
            if (uninstallEntry) {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                    k.SetValue("DisplayName", "Qytravo");
                    k.SetValue("InstallLocation", installDir);
                    k.SetValue("DisplayIcon", exe);
                    k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                    k.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
                }
            }
            return true;
        } catch (Exception ex) {
            Say("Installing Qytravo failed:\n" + ex.Message, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>Removes the shortcuts, the Uninstall entry and the install folder; unless quiet, asks first and reports.</summary>
    internal static void UninstallApp(bool quiet) {
        if (!quiet && !SuppressDialogs && MessageBox.Show("Uninstall Qytravo?", "Qytravo",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try {
            string dir = DefaultInstallDir;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey, false)) {
                string loc = k == null ? null : k.GetValue("InstallLocation") as string;
                if (!String.IsNullOrEmpty(loc)) dir = loc;
            }
            // File.Delete throws when the shortcut's folder is missing.
            foreach (string shortcut in new[] { DesktopShortcut, StartMenuShortcut })
                if (File.Exists(shortcut)) File.Delete(shortcut);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (!quiet) Say("Qytravo was uninstalled.", MessageBoxIcon.Information);
        } catch (Exception ex) {
            if (!quiet) Say("Uninstalling Qytravo failed:\n" + ex.Message, MessageBoxIcon.Error);
        }
    }

    private static void CopyDir(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    private static void WriteShortcut(string path, string exe, string workingDir) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri +
            "\r\nWorkingDirectory=" + workingDir + "\r\nIconFile=" + exe + "\r\n");
    }

    private static void Say(string text, MessageBoxIcon icon) {
        if (!SuppressDialogs) MessageBox.Show(text, "Qytravo", MessageBoxButtons.OK, icon);
    }
}
