using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Qytravo entry point: single-instance handoff, uninstall mode and first-run install offer.
/// </summary>
internal static class Program {
    /// <summary>
    /// The running instance must open an event under this exact name; SignalShow creates or opens
    /// it here, so a mismatch makes the handoff silently do nothing.
    /// </summary>
    internal const string ShowSignalName = "QytravoApp.ShowSignal";

    // [STAThread] is required by WebView2 — COM STA threading.
    [STAThread]
    private static void Main(string[] args) {
        // Uninstall mode: `Qytravo.exe --uninstall [--quiet]`.
        if (args != null && Array.IndexOf(args, "--uninstall") >= 0) {
            // Only --quiet alongside --uninstall matters; without it, dialogs stay on.
            bool quiet = Array.IndexOf(args, "--quiet") >= 0;
            InstallUtil.SuppressDialogs = quiet;
            InstallUtil.UninstallApp(quiet);
            return;
        }
        bool background = args != null && Array.IndexOf(args, "--background") >= 0;
        bool steam = args != null && Array.IndexOf(args, "--steam") >= 0;
        string project = ResolveProject(args);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        bool createdNew;
        // Owning the mutex for the whole using block keeps it held while Application.Run is
        // active; it is released only when the app exits. The Local\ prefix limits single-instance
        // to the current session.
        using (Mutex mutex = new Mutex(true, @"Local\QytravoApp.SingleInstance", out createdNew)) {
            if (!createdNew) {
                // Already running: ask it to come to front, then exit quietly.
                SignalShow();
                return;
            }

            // Interactive start (not background/steam): warn about temp folders, then offer to install.
            if (!background && !steam)
            {
                if (IsTemporaryLocation())
                {
                    // Usually the person double-clicked the .exe inside the .zip. Say so plainly.
                    MessageBox.Show(
                        "Qytravo seems to be running from a temporary folder — usually this means the " +
                        "ZIP was never extracted.\n\n" +
                        "Please extract the whole Qytravo folder first (right-click the ZIP → Extract " +
                        "All), then run Qytravo.exe from there.\n\n" +
                        "Antivirus note: if the engine still won't start, allow the Qytravo folder in " +
                        "your antivirus — network tools get flagged constantly.",
                        "Qytravo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // Returning here disposes the mutex before the installed copy checks it, so that
                // copy can become the single instance.
                if (OfferFirstRunInstall()) return;  // installed + launched the installed copy
            }

            QytravoContext context = new QytravoContext(project, background, steam);
            Application.Run(context);
        }
    }

    /// <summary>An existing --project folder wins; otherwise the folder the exe lives in.</summary>
    private static string ResolveProject(string[] args) {
        if (args != null) {
            // Stops one short of the end so args[i + 1] always exists; a trailing --project with
            // no value is ignored.
            for (int i = 0; i < args.Length - 1; i++) {
                if (args[i] == "--project" && !String.IsNullOrEmpty(args[i + 1]) && Directory.Exists(args[i + 1]))
                    return Path.GetFullPath(args[i + 1]);
            }
        }
        // BaseDirectory ends with a separator, unlike the GetFullPath result above.
        return AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>If not installed yet, offer to install (no silent installs). True = installed + app launched; caller exits.</summary>
    private static bool OfferFirstRunInstall() {
        try {
            // Either check failing returns false, so any error here falls back to running
            // portable.
            if (IsInstalledLocation() || InstallOfferDeclined()) return false;   // already installed, or said no
            string target = InstallUtil.DefaultInstallDir;
            DialogResult res = MessageBox.Show(
                "Qytravo isn't installed yet.\n\nInstall to:\n" + target +
                "\n\nYes = install (shortcuts + uninstall entry) and launch it.\nNo = run portable from here.",
                "Install Qytravo?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Closing the dialog also counts as No and is remembered.
            if (res != DialogResult.Yes) { RememberInstallOfferDeclined(); return false; }   // portable it is
            bool ok = InstallUtil.InstallApp(target, target, true, true, true);
            // A failed install runs this copy portable instead of exiting.
            if (!ok) return false;
            // Launch the installed copy, then hand off.
            try { System.Diagnostics.Process.Start(Path.Combine(target, "Qytravo.exe")); } catch { return false; }
            return true;
        } catch { return false; }
    }

    /// <summary>True if this copy is running from the registered install folder (Uninstall key says so).</summary>
    private static bool IsInstalledLocation() {
        try {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(InstallUtil.UninstallKey, false)) {
                if (k == null) return false;
                string loc = k.GetValue("InstallLocation") as string;
                if (String.IsNullOrEmpty(loc)) return false;
                // NormDir trims trailing separators on both sides, so "C:\X\" and "C:\X" compare
                // equal, ignoring case.
                return String.Equals(NormDir(loc), NormDir(AppDomain.CurrentDomain.BaseDirectory), StringComparison.OrdinalIgnoreCase);
            }
        } catch { return false; }
    }

    private static string NormDir(string p) {
        // If the path is invalid, the raw string is compared instead of throwing.
        try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return p; }
    }

    /// <summary>True if this exe is running out of a temp/zip-extraction folder (the "never extracted the ZIP" trap).</summary>
    private static bool IsTemporaryLocation() {
        try {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            string tmp = Environment.GetEnvironmentVariable("TEMP") ?? Path.GetTempPath();
            // The appended separator stops a sibling like "TempData" from matching "Temp".
            if (exeDir.StartsWith(NormDir(tmp) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
            // Matches any folder containing ".zip", e.g. "Downloads\q.zip.files\", which is how
            // archive viewers extract single files.
            if (exeDir.IndexOf(".zip", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        } catch { }
        return false;
    }

    // "No" on the install prompt is remembered so the user isn't nagged forever.
    private static string OfferFlagPath {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Qytravo", "install-offer"); }
    }
    private static bool InstallOfferDeclined() {
        try { return File.Exists(OfferFlagPath); } catch { return false; }
    }
    private static void RememberInstallOfferDeclined() {
        // Only the file's existence is checked; its content is never read.
        try { Directory.CreateDirectory(Path.GetDirectoryName(OfferFlagPath)); File.WriteAllText(OfferFlagPath, "declined"); }
        catch { }
    }

    /// <summary>Poke the running instance's auto-reset event so it re-shows itself.</summary>
    private static void SignalShow() {
        try {
            using (EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName)) {
                signal.Set();
            }
        } catch {
            // Running instance may have exited between mutex check and signal; ignore.
        }
    }
}
