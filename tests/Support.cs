using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;

// The tests share the settings file next to the launcher's exe and the names Boards has learned.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReminderBoardLauncher.Tests;

internal static class Support
{
    /// <summary>No test sends multicast: the mDNS query goes to a loopback port unless already set.</summary>
    [ModuleInitializer]
    internal static void PointMulticastAtLoopback()
    {
        if (Environment.GetEnvironmentVariable("TASKMASTER_MDNS") == null)
            Environment.SetEnvironmentVariable("TASKMASTER_MDNS", "127.0.0.1:5399");
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string DeadAddress() => $"http://127.0.0.1:{FreePort()}";

    /// <summary>A board stand-in on a free port.</summary>
    public static BoardServer Board(string label, params string[] heldAddresses) =>
        new(FreePort(), label, "device-" + label, label + " board", heldAddresses);

    public static void Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("The condition never held.");
            Thread.Sleep(100);
        }
    }
}

/// <summary>dnsmasq answering the factory name on a free loopback port, with TASKMASTER_MDNS pointed at it until disposed.</summary>
internal sealed class Dnsmasq : IDisposable
{
    private readonly string? _before = Environment.GetEnvironmentVariable("TASKMASTER_MDNS");
    private readonly Process _process;

    public Dnsmasq(string answer)
    {
        var port = Support.FreePort();
        _process = Process.Start(new ProcessStartInfo("dnsmasq",
            $"-k -p {port} --log-facility=- --listen-address=127.0.0.1 --bind-interfaces --no-resolv --no-hosts --pid-file= --address=/reminder-board.local/{answer}")
            { UseShellExecute = false, RedirectStandardError = true })!;
        _process.StandardError.ReadLine(); // "started", once it listens
        Environment.SetEnvironmentVariable("TASKMASTER_MDNS", $"127.0.0.1:{port}");
    }

    public void Stop()
    {
        if (!_process.HasExited)
            _process.Kill();
        _process.WaitForExit();
    }

    public void Dispose()
    {
        Stop();
        Environment.SetEnvironmentVariable("TASKMASTER_MDNS", _before);
    }
}

/// <summary>
/// MainForm as Program creates it, shown on the one UI thread that all tests share (Mono posts every
/// await's continuation to the first UI thread it saw).
/// </summary>
internal sealed class Window : IDisposable
{
    private static readonly Control Ui = StartUiThread();
    private readonly MainForm _form;

    public Window() => _form = (MainForm)Ui.Invoke(new Func<MainForm>(() =>
    {
        var form = new MainForm();
        form.Show();
        return form;
    }));

    private static Control StartUiThread()
    {
        Control? ui = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    }

    public T On<T>(Func<T> read) => (T)_form.Invoke(read);

    public void Post(Action action) => _form.BeginInvoke(action);

    public void Until(Func<MainForm, bool> condition, int seconds = 20) =>
        Support.Until(() => On(() => condition(_form)), seconds);

    public string Title => On(() => _form.Text);

    public Rectangle Bounds
    {
        get => On(() => _form.Bounds);
        set => On(() => _form.Bounds = value);
    }

    /// <summary>The offline panel: shown or not, its title and its text.</summary>
    public (bool Visible, string Title, string Text) Offline => On(() =>
    {
        var panel = _form.Controls.OfType<Panel>().Single();
        return (panel.Visible, panel.Controls[0].Text, panel.Controls[1].Text);
    });

    public bool Retrying => On(() => ((System.Windows.Forms.Timer)typeof(MainForm)
        .GetField("_retryTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)).Enabled);

    public void Press(Keys key) => On(() => typeof(Control)
        .GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_form, [new KeyEventArgs(key)]));

    /// <summary>Clicks a button of the offline panel, without waiting for what it opens.</summary>
    public void Click(string text) => Post(() =>
        _form.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == text).PerformClick());

    /// <summary>Waits for a window other than the main one with this title.</summary>
    public Form Dialog(string title)
    {
        Form? found = null;
        Until(form => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Text == title)) != null);
        return found!;
    }

    public void Dispose() => On(() => { _form.Close(); return 0; });
}
