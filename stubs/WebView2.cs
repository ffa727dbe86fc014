// Stand-in for Microsoft's WebView2 control, compiled only on builds that are not for Windows: the
// real control needs Windows to paint and its native loader to start, so it cannot run under Mono.
// It has only the members MainForm uses. Navigate really fetches the address over HTTP and shows the
// page's text, unrendered; its <title> becomes DocumentTitle.
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class WebView2RuntimeNotFoundException : Exception { }

    public sealed class CoreWebView2EnvironmentOptions { }

    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(
            string? browserExecutableFolder, string? userDataFolder, CoreWebView2EnvironmentOptions? options) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, Timeout, ErrorHttpInvalidStatusCode }

    public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
    }

    /// <summary>Never raised here: the page's text is shown, not its links.</summary>
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; init; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private readonly Action<string> _show;
        private string? _source;

        internal CoreWebView2(Action<string> show) => _show = show;

        public CoreWebView2Settings Settings { get; } = new();
        public string DocumentTitle { get; private set; } = "";

#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<object?>? DocumentTitleChanged;

        /// <summary>Called on the UI thread, so every await returns there and the events fire there.</summary>
        public async void Navigate(string uri)
        {
            _source = uri;
            var error = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                using var response = await Http.GetAsync(uri);
                var page = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    error = CoreWebView2WebErrorStatus.ErrorHttpInvalidStatusCode;
                else
                {
                    _show(page);
                    var title = WebUtility.HtmlDecode(
                        Regex.Match(page, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim());
                    if (title != DocumentTitle)
                    {
                        DocumentTitle = title;
                        DocumentTitleChanged?.Invoke(this, null);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                error = CoreWebView2WebErrorStatus.Timeout;
            }
            catch (HttpRequestException)
            {
                error = CoreWebView2WebErrorStatus.CannotConnect;
            }
            NavigationCompleted?.Invoke(this, new(error == CoreWebView2WebErrorStatus.Unknown, error));
        }

        /// <summary>Fetches the last address again.</summary>
        public void Reload()
        {
            if (_source != null)
                Navigate(_source);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        /// <summary>The page's text, black on white like a page without styles.</summary>
        private readonly Label _page = new() { Dock = DockStyle.Fill, BackColor = Color.White, ForeColor = Color.Black };

        public WebView2() => Controls.Add(_page);

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment)
        {
            CoreWebView2 ??= new CoreWebView2(text => _page.Text = text);
            return Task.CompletedTask;
        }

        public void Reload() => CoreWebView2.Reload();
    }
}
