using System;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs the main window and answers the show signal that Program.SignalShow sends from a second start.
/// </summary>
internal sealed class QytravoContext : ApplicationContext {
    private readonly Form window;
    private readonly EventWaitHandle showSignal;
    private readonly RegisteredWaitHandle showWait;

    internal QytravoContext(string project, bool background, bool steam) {
        window = new Form { Text = "Qytravo", Width = 640, Height = 200 };
        window.Controls.Add(new Label { Text = project, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
        // Application.Run shows MainForm, so a background start sets it only when first shown.
        if (!background) MainForm = window;
        // The handle lets the signal's thread pool callback marshal onto the UI thread.
        IntPtr handle = window.Handle;
        showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowSignalName);
        showWait = ThreadPool.RegisterWaitForSingleObject(showSignal,
            delegate { window.BeginInvoke(new MethodInvoker(ShowWindow)); }, null, Timeout.Infinite, false);
    }

    /// <summary>Shows, restores and raises the window; on the UI thread.</summary>
    private void ShowWindow() {
        // Once it is MainForm, closing the window ends the program.
        MainForm = window;
        window.Show();
        if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
        window.Activate();
    }

    /// <summary>Runs when the window closes: the handoff ends with the program.</summary>
    protected override void ExitThreadCore() {
        showWait.Unregister(null);
        showSignal.Dispose();
        base.ExitThreadCore();
    }
}
