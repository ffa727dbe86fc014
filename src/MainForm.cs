/*
 * Hosts a WebView2 browser pointed at the board address that BoardLocator finds, with an offline
 * panel stacked over it for the search, failure and missing-runtime screens. On Load it sets up
 * WebView2 first and then runs a search. The retry timer, the Retry button and the address dialog
 * all lead back into FindAndOpenAsync, which two flags guard. One settings instance is loaded when
 * the form is built and is saved after a successful find, a manual address change and on close.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ReminderBoardLauncher;

/// <summary>
/// A browser window onto the board, plus a fallback screen.
/// </summary>
internal sealed class MainForm : Form
{
    private static readonly Color Bg = Color.FromArgb(14, 17, 22);
    private static readonly Color Fg = Color.FromArgb(232, 237, 243);
    private static readonly Color Muted = Color.FromArgb(139, 151, 166);

    /// <summary>
    /// Loaded once per window. ManualAddress, LastGoodAddress and the window bounds are written
    /// back through this same instance.
    /// </summary>
    private readonly LauncherSettings _settings = LauncherSettings.Load();
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Bg };
    private readonly Panel _offline = new() { Dock = DockStyle.Fill, BackColor = Bg, Visible = false };
    private readonly Label _offlineTitle = new() { AutoSize = false, ForeColor = Fg, TextAlign = ContentAlignment.BottomCenter };
    private readonly Label _offlineText = new() { AutoSize = false, ForeColor = Muted, TextAlign = ContentAlignment.TopCenter };
    private readonly Button _retry = new() { Text = "Retry now" };
    private readonly Button _address = new() { Text = "Enter address..." };
    /// <summary>
    /// A 10000 ms interval matches the "every 10 seconds" wording. The timer is started after a
    /// failed search or a failed navigation and stopped after a successful find.
    /// </summary>
    private readonly System.Windows.Forms.Timer _retryTimer = new() { Interval = 10000 };
    /// <summary>
    /// The last address navigated to. It stays null until the first successful find, which keeps F5
    /// and the navigation-failure handler inactive until then.
    /// </summary>
    private string? _board;
    /// <summary>
    /// Re-entrancy guard: a timer tick, a Retry click and a dialog change can all arrive while one
    /// sweep is still awaiting, and only the first of them runs.
    /// </summary>
    private bool _searching;
    /// <summary>
    /// Stays false when the WebView2 runtime is missing, so FindAndOpenAsync does nothing and
    /// CoreWebView2 is never touched.
    /// </summary>
    private bool _webReady;

    public MainForm()
    {
        Text = "Task Master";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        BackColor = Bg;
        MinimumSize = new Size(480, 420);
        StartPosition = FormStartPosition.WindowsDefaultLocation;
        Size = new Size(1280, 860);
        ApplySavedBounds();

        BuildOfflinePanel();
        Controls.Add(_offline);
        Controls.Add(_web);
        // Both controls fill the form, so z-order decides which one is seen. Hiding _offline
        // reveals the web view, and ShowOffline brings the panel back on top.
        _offline.BringToFront();

        _retryTimer.Tick += async (_, _) => await FindAndOpenAsync();
        _retry.Click += async (_, _) => await FindAndOpenAsync();
        _address.Click += async (_, _) => await AskForAddressAsync();

        // F5 reloads the board.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F5 && _webReady && _board != null) _web.Reload(); };

        Load += async (_, _) =>
        {
            // The order matters: FindAndOpenAsync returns at once until _webReady is set, so
            // searching before this await would do nothing.
            await InitWebAsync();
            await FindAndOpenAsync();
        };
        FormClosing += (_, _) => SaveBounds();
    }

    /// <summary>Called when the app is launched again while this window is already open.</summary>
    public void BringToFrontFromOtherLaunch()
    {
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
        // Setting TopMost on and then off lifts the window above others without leaving it pinned
        // there.
        TopMost = true;
        TopMost = false;
    }

    private async Task InitWebAsync()
    {
        try
        {
            var webEnv = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(LauncherSettings.Folder, "WebView2"), null);
            await _web.EnsureCoreWebView2Async(webEnv);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            ShowOffline(
                "This PC is missing Microsoft's WebView2 component.",
                "It normally comes with Windows 10 and 11. Install the \"WebView2 Runtime\" from Microsoft, then open Task Master again.");
            // Without the runtime nothing can be navigated, so both buttons are disabled and this
            // message stays.
            _retry.Enabled = _address.Enabled = false;
            return;
        }

        var core = _web.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = true; // right-click > Inspect, handy for support.

        // New tabs leave, onto the user's own browser.
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled suppresses every WebView popup. Only absolute http or
            // https links go to the shell, and any other scheme is dropped.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
        };

        core.NavigationCompleted += (_, e) =>
        {
            // A failure before any board was found is ignored. A later failure shows the panel and
            // starts the timer, whose ticks re-run the sweep.
            if (e.IsSuccess || _board == null) return;
            ShowOffline(
                "Lost Task Master.",
                $"{_board} stopped answering ({e.WebErrorStatus}). Trying again every 10 seconds...");
            _retryTimer.Start();
        };

        core.DocumentTitleChanged += (_, _) =>
            Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Task Master" : core.DocumentTitle;

        _webReady = true;
    }

    private async Task FindAndOpenAsync()
    {
        if (_searching || !_webReady) return;
        _searching = true;
        try
        {
            // The "Looking for" text appears only when the panel is hidden or no board has been
            // found yet. A "Lost" message therefore stays on screen through the timer's retries
            // instead of being replaced.
            if (!_offline.Visible || _board == null)
                ShowOffline(
                    "Looking for Task Master...",
                    $"Checking {string.Join(", ", BoardLocator.Candidates(_settings))}");

            // FindAsync links this token to its own 8-second budget, so whichever expires first
            // ends the sweep.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var found = await BoardLocator.FindAsync(_settings, cts.Token);
            if (found == null)
            {
                // The candidate list is rebuilt for this message, including another multicast
                // lookup, so it can differ from the list the sweep actually tried.
                ShowOffline(
                    "Can't find Task Master.",
                    $"Tried {string.Join(", ", BoardLocator.Candidates(_settings))}." +
                    "\n\nCheck that this PC is on the home Wi-Fi and the Pi is powered on." +
                    "\nTrying again every 10 seconds...");
                _retryTimer.Start();
                return;
            }

            _retryTimer.Stop();
            _board = found;
            // Saving the found address puts it in the next sweep's candidates, after the manual
            // address and the known board names.
            _settings.LastGoodAddress = found;
            _settings.Save();
            _web.CoreWebView2.Navigate(found + "/");
            // If this page later fails to load, NavigationCompleted shows the panel again.
            _offline.Visible = false;
        }
        finally
        {
            _searching = false;
        }
    }

    private async Task AskForAddressAsync()
    {
        // The prefill prefers the manual address, then the current board, then the factory name.
        var typed = AddressDialog.Ask(this, _settings.ManualAddress ?? _board ?? "http://reminder-board.local");
        if (typed == null)
            return; // Cancelled.
        // An empty answer clears the manual address and runs a fresh automatic sweep.
        if (typed.Length == 0)
        {
            _settings.ManualAddress = null;
            _settings.Save();
            await FindAndOpenAsync();
            return;
        }

        var address = BoardLocator.Normalize(typed);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        // The address is checked before it is stored, so an address where no board answers only
        // produces a warning and never reaches the settings.
        if (!await BoardLocator.IsBoardAsync(address!, cts.Token))
        {
            MessageBox.Show(this, $"No Task Master answered at {address}.", "Task Master",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A stored manual address heads the candidate list, so the sweep that follows tries it
        // first.
        _settings.ManualAddress = address;
        _settings.Save();
        await FindAndOpenAsync();
    }

    private void ShowOffline(string title, string text)
    {
        _offlineTitle.Text = title;
        _offlineText.Text = text;
        _offline.Visible = true;
        _offline.BringToFront();
    }

    private void BuildOfflinePanel()
    {
        _offlineTitle.Font = new Font("Segoe UI Semibold", 16f);
        _offlineText.Font = new Font("Segoe UI", 10.5f);

        foreach (var button in new[] { _retry, _address })
        {
            button.FlatStyle = FlatStyle.Flat;
            button.ForeColor = Fg;
            button.BackColor = Color.FromArgb(31, 38, 48);
            button.FlatAppearance.BorderColor = Color.FromArgb(42, 51, 64);
            button.Font = new Font("Segoe UI", 10.5f);
            button.Size = new Size(160, 38);
        }

        _offline.Controls.AddRange([_offlineTitle, _offlineText, _retry, _address]);
        _offline.Resize += (_, _) => LayoutOffline();
        LayoutOffline();
    }

    private void LayoutOffline()
    {
        var w = _offline.ClientSize.Width;
        var middle = _offline.ClientSize.Height / 2;
        // Everything is placed around the vertical middle. With a height of 600 the middle is 300,
        // so the title sits at y 180, the text at y 238 and both buttons at y 356, one on each
        // side of centre with an 8 px gap.
        _offlineTitle.SetBounds(20, middle - 120, w - 40, 50);
        _offlineText.SetBounds(40, middle - 62, w - 80, 110);
        _retry.Location = new Point(w / 2 - _retry.Width - 8, middle + 56);
        _address.Location = new Point(w / 2 + 8, middle + 56);
    }

    private void ApplySavedBounds()
    {
        // Only an array of exactly four numbers is restored. Anything else leaves the default size
        // and placement.
        if (_settings.WindowBounds is { Length: 4 } b)
        {
            var r = new Rectangle(b[0], b[1], b[2], b[3]);
            // Only restore onto a screen that still exists.
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            }
        }
        // Maximizing after the bounds are set makes the restored size come back as the saved
        // rectangle.
        if (_settings.Maximized)
            WindowState = FormWindowState.Maximized;
    }

    private void SaveBounds()
    {
        // When the window is maximized or minimized, Bounds is not the normal-size rectangle, so
        // RestoreBounds is saved instead.
        var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowBounds = [r.X, r.Y, r.Width, r.Height];
        _settings.Maximized = WindowState == FormWindowState.Maximized;
        _settings.Save();
    }
}
