/*
 * Handles the install and uninstall switches first, then allows one window per named mutex. A
 * later launch signals a named event and exits, while the first launch runs the form together with
 * a background thread that brings it forward on each signal.
 */
namespace ReminderBoardLauncher;

internal static class Program
{
    private const string InstanceName = "ReminderBoardLauncher.SingleInstance";
    private const string ActivateEventName = "ReminderBoardLauncher.Activate";

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        if (args.Contains("--uninstall", StringComparer.OrdinalIgnoreCase))
            return Installer.Uninstall(args.Contains("--quiet", StringComparer.OrdinalIgnoreCase));

        if (args.Contains("--install", StringComparer.OrdinalIgnoreCase) && !Installer.IsRunningInstalled())
            return Installer.InstallAndStart() ? 0 : 1;

        // Unless --no-install is passed, a copy that is not running installed offers to install,
        // and any non-null result ends this process with 0.
        if (!Installer.IsRunningInstalled()
            && !args.Contains("--no-install", StringComparer.OrdinalIgnoreCase)
            && Installer.OfferInstall() != null)
            return 0;

        // One window only: a second launch just wakes the first one.
        using var mutex = new Mutex(true, InstanceName, out var createdNew);
        // AutoReset means each Set wakes the waiting thread once and then the event resets itself.
        using var activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        if (!createdNew)
        {
            activate.Set();
            return 0;
        }

        var form = new MainForm();
        // The handle exists before the first wake-up can arrive, as BeginInvoke needs one.
        _ = form.Handle;
        new Thread(() =>
        {
            // BeginInvoke marshals the wake-up onto the UI thread. The thread is a background
            // thread, so it does not keep the process alive after the form closes.
            while (activate.WaitOne())
                form.BeginInvoke(form.BringToFrontFromOtherLaunch);
        })
        { IsBackground = true }.Start();

        Application.Run(form);
        return 0;
    }
}
