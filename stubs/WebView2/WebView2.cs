// Stand-in for the Microsoft Edge WebView2 browser engine, whose runtime cannot run on these machines.
// Only the members that Hauptfenster uses. It renders nothing and runs no script: a navigation is
// fetched (filtered addresses through WebResourceRequested, others with a GET) and its outcome is
// written to standard output, as is every zoom that is set and every message the program posts. The
// page's side is played from standard input, one line each: a JSON line is posted by the current page;
// "navigate URL" follows a link; "newwindow URL" opens a new-window link; "fullscreen on|off"; "zoom F".
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private double zoom = 1;

        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public event EventHandler<EventArgs>? ZoomFactorChanged;

        public double ZoomFactor
        {
            get => zoom;
            set { zoom = value; Console.WriteLine("zoom " + value.ToString(CultureInfo.InvariantCulture)); ZoomFactorChanged?.Invoke(this, EventArgs.Empty); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment env)
        {
            CoreWebView2 = new CoreWebView2(env);
            new Thread(Lesen) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }

        // Each line of standard input is handled on the UI thread, as the engine's events are.
        private void Lesen()
        {
            string? zeile;
            while ((zeile = Console.ReadLine()) != null)
            {
                var z = zeile.Trim();
                if (z.Length > 0) BeginInvoke(() => Seite(z));
            }
        }

        private void Seite(string z)
        {
            var (wort, rest) = z.IndexOf(' ') is var i and > 0 ? (z.Substring(0, i), z.Substring(i + 1)) : (z, "");
            var cw = CoreWebView2;
            if (wort == "navigate") cw.Navigate(rest);
            else if (wort == "newwindow") cw.NeuesFenster(rest);
            else if (wort == "fullscreen") cw.Vollbild(rest == "on");
            else if (wort == "zoom") ZoomFactor = double.Parse(rest, CultureInfo.InvariantCulture);
            else cw.Nachricht(z);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted, OperationCanceled }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
            new() { Content = content, StatusCode = statusCode };
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream? Content { get; set; }
        public int StatusCode { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; } = "";
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string nachricht;
        public CoreWebView2WebMessageReceivedEventArgs(string source, string nachricht) { Source = source; this.nachricht = nachricht; }
        public string Source { get; }
        public string TryGetWebMessageAsString() => nachricht;
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0";
    }

    public class CoreWebView2
    {
        private static readonly HttpClient http = new(new HttpClientHandler { UseProxy = false });
        private readonly List<Regex> filter = new();

        internal CoreWebView2(CoreWebView2Environment env) => Environment = env;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public string? Source { get; private set; }
        public string DocumentTitle { get; private set; } = "";
        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<object?>? DocumentTitleChanged;
        public event EventHandler<object?>? ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        // "*" in a filter stands for any run of characters.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
            filter.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) => Task.FromResult("");

        public async void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) { Console.WriteLine("cancelled " + uri); return; }
            int code = 0;
            string html = "";
            try
            {
                if (filter.Any(f => f.IsMatch(uri)))
                {
                    var e = new CoreWebView2WebResourceRequestedEventArgs();
                    e.Request.Uri = uri;
                    WebResourceRequested?.Invoke(this, e);
                    code = e.Response?.StatusCode ?? 404;
                    if (e.Response?.Content is { } s) using (var r = new StreamReader(s)) html = r.ReadToEnd();
                }
                else
                {
                    using var res = await http.GetAsync(uri);
                    code = (int)res.StatusCode;
                    html = await res.Content.ReadAsStringAsync();
                }
            }
            catch { }
            var ok = code is >= 200 and < 300;
            Source = uri;
            DocumentTitle = ok ? Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value.Trim() : "";
            Console.WriteLine(ok ? $"done {uri} {DocumentTitle}" : $"failed {uri}");
            NavigationCompleted?.Invoke(this, new() { IsSuccess = ok, WebErrorStatus = ok ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ConnectionAborted });
            DocumentTitleChanged?.Invoke(this, null);
        }

        public void PostWebMessageAsJson(string json) => Console.WriteLine("message " + json);

        internal void Nachricht(string json) => WebMessageReceived?.Invoke(this, new(Source ?? "", json));

        internal void NeuesFenster(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            Console.WriteLine((e.Handled ? "newwindow handled " : "newwindow ") + uri);
        }

        internal void Vollbild(bool an)
        {
            ContainsFullScreenElement = an;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }
    }
}
