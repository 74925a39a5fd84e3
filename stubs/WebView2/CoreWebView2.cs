// Stand-in for the Core part of the Microsoft.Web.WebView2 package, for systems without the Edge
// WebView2 runtime. A plain browser: pages come over HTTP, scripts run in Jint with a small browser
// surface, and the WebView2 control shows a page's address, title, text and links. Only the members
// that TalraRel uses.
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Jint;
using Jint.Native;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Each navigation starts only after its caller returns: Load raises NavigationStarting,
    /// fetches the address over HTTP unless HTML was given, saves a non-HTML or attachment answer
    /// as a download, then Show flattens the page into Blocks, builds a new Jint engine with the
    /// browser globals, reruns every document script and sets the title. Script callbacks that
    /// raise events or navigate are posted to the control's thread, and history keeps HTML only for
    /// about:blank pages.
    /// </summary>
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Notifications, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// browserExecutableFolder is ignored and no runtime is looked for, so this never throws
        /// WebView2RuntimeNotFoundException, which the package's CreateAsync throws when no runtime
        /// is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder is not null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// A fixed user agent, where the package defaults to the user agent of the installed Edge
        /// runtime.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2Stub/1.0";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal object? Message;
        public string TryGetWebMessageAsString() => Message as string ?? throw new ArgumentException("The message is not a string.");
    }

    public class CoreWebView2
    {
        static readonly HttpClient Http = new();
        static readonly Regex Token = new(@"<(script|style|head)\b.*?</\1\s*>|<a\b([^>]*)>(.*?)</a\s*>|</?(\w*)[^>]*>|[^<]+",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);
        const string Surface = @"var window = this;
window.chrome = { webview: { postMessage: function (m) { __post(m); } } };
window.open = function (u) { __open(String(u)); return null; };
var location = {}, document = {};
Object.defineProperty(location, 'href', { get: function () { return __source(); }, set: function (u) { __go(String(u)); } });
Object.defineProperty(document, 'title', { get: function () { return __title(); }, set: function (t) { __setTitle(String(t)); } });
var Notification = { requestPermission: function () { return Promise.resolve(__ask('Notifications')); } };
var navigator = { userAgent: __userAgent, clipboard: { readText: function () { return Promise.resolve(__ask('ClipboardRead')); } },
    mediaDevices: { getUserMedia: function (c) { return Promise.resolve(__ask(c && c.video ? 'Camera' : 'Microphone')); } } };";

        readonly WebView2Control view;
        readonly List<string> documentScripts = new();
        readonly List<(string Uri, string? Html)> history = new();
        Engine? engine;

        internal CoreWebView2(WebView2Control view, CoreWebView2Environment environment) { this.view = view; Environment = environment; }

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Environment Environment { get; }
        public string DocumentTitle { get; private set; } = "";
        public string Source { get; private set; } = "about:blank";
        // The document's text and links in order; a link has its address.
        internal List<(string Text, string? Href, bool Blank)> Blocks { get; } = new();

        public event EventHandler<object>? DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;

        // Like a browser, it reports the canonical form: lower-case host, no default port.
        public void Navigate(string uri) => Go(System.Uri.TryCreate(uri, UriKind.Absolute, out var u) ? u.AbsoluteUri : uri, null, true);
        public void NavigateToString(string htmlContent) => Go("about:blank", htmlContent, true);
        internal bool CanGoBack => history.Count > 1;
        internal void Reload() { if (history.Count > 0) Go(history[^1].Uri, history[^1].Html, false); }
        internal void GoBack() { history.RemoveAt(history.Count - 1); Go(history[^1].Uri, history[^1].Html, false); }

        internal void Click(string href, bool blank)
        {
            if (blank) Open(href); else Navigate(Resolve(href));
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult(Run(javaScript));

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            // Draws the control's labels rather than a rendered page, unlike the package, which
            // captures what the browser shows.
            view.SavePreview(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            return Task.CompletedTask;
        }

        // As in a browser, a navigation begins once its caller has returned, and its events come from
        // the UI thread's message loop, where what a handler throws goes to Application.ThreadException.
        async void Go(string uri, string? html, bool push)
        {
            await Task.Yield();
            try { await Load(uri, html, push); }
            catch (Exception x) { Application.OnThreadException(x); }
        }

        async Task Load(string uri, string? html, bool push)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Completed(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            if (html is null)
            {
                HttpResponseMessage answer;
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                    answer = await Http.SendAsync(request);
                }
                catch (Exception) { Completed(false, CoreWebView2WebErrorStatus.CannotConnect); return; }
                var disposition = answer.Content.Headers.ContentDisposition;
                if (answer.Content.Headers.ContentType?.MediaType != "text/html" || disposition?.DispositionType == "attachment")
                {
                    var download = new CoreWebView2DownloadStartingEventArgs { ResultFilePath = Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads",
                        disposition?.FileName?.Trim('"') ?? Path.GetFileName(new Uri(uri).LocalPath)) };
                    // Handled is ignored here and the answer is always written to ResultFilePath
                    // with no download dialog, whereas the package shows its own download UI
                    // unless a handler sets Handled.
                    DownloadStarting?.Invoke(this, download);
                    Directory.CreateDirectory(Path.GetDirectoryName(download.ResultFilePath)!);
                    File.WriteAllBytes(download.ResultFilePath, await answer.Content.ReadAsByteArrayAsync());
                    return;
                }
                html = await answer.Content.ReadAsStringAsync();
            }
            if (push) history.Add((uri, uri == "about:blank" ? html : null));
            Show(uri, html);
            Completed(true, CoreWebView2WebErrorStatus.Unknown);
        }

        void Completed(bool success, CoreWebView2WebErrorStatus status) =>
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });

        void Show(string uri, string html)
        {
            Source = uri;
            var text = new StringBuilder();
            Blocks.Clear();
            void Flush()
            {
                if (text.ToString().Trim() is { Length: > 0 } block) Blocks.Add((block, null, false));
                text.Clear();
            }
            foreach (Match m in Token.Matches(html))
            {
                if (m.Groups[1].Success) continue;
                if (m.Groups[3].Success)
                {
                    Flush();
                    Blocks.Add((Plain(Regex.Replace(m.Groups[3].Value, "<[^>]*>", "")).Trim(), Attribute(m.Groups[2].Value, "href"), Attribute(m.Groups[2].Value, "target") == "_blank"));
                }
                else if (m.Value[0] != '<') text.Append(Plain(m.Value));
                else if (!Regex.IsMatch(m.Groups[4].Value, "^(b|i|em|strong|span|code|small|u|img)$", RegexOptions.IgnoreCase)) Flush();
            }
            Flush();
            engine = new Engine();
            engine.SetValue("__post", new Action<JsValue>(m => Post(() => WebMessageReceived?.Invoke(this,
                new CoreWebView2WebMessageReceivedEventArgs { Message = m.IsString() ? m.AsString() : (object)m }))));
            engine.SetValue("__open", new Action<string>(Open));
            engine.SetValue("__go", new Action<string>(u => Post(() => Navigate(Resolve(u)))));
            engine.SetValue("__source", new Func<string>(() => Source));
            engine.SetValue("__title", new Func<string>(() => DocumentTitle));
            engine.SetValue("__setTitle", new Action<string>(SetTitle));
            engine.SetValue("__userAgent", Settings.UserAgent);
            engine.SetValue("__ask", new Func<string, string>(Ask));
            engine.Execute(Surface);
            foreach (var script in documentScripts) Run(script);
            SetTitle(Plain(Regex.Match(html, "<title[^>]*>(.*?)</title", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value).Trim());
            view.Render();
        }

        // The result is JSON, as in WebView2; a script that fails gives "null".
        string Run(string script)
        {
            if (engine is null) return "null";
            try
            {
                var json = new Jint.Native.Json.JsonSerializer(engine).Serialize(engine.Evaluate(script));
                return json.IsString() ? json.AsString() : "null";
            }
            catch (Exception) { return "null"; }
        }

        void Post(Action action) => view.BeginInvoke(() =>
        {
            try { action(); }
            catch (Exception x) { Application.OnThreadException(x); }
        });

        void Open(string uri) => Post(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = Resolve(uri) }));

        void SetTitle(string title)
        {
            if (title == DocumentTitle) return;
            DocumentTitle = title;
            view.Render();
            DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
        }

        string Ask(string kind)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), kind) };
            PermissionRequested?.Invoke(this, e);
            // Default counts as denied here with no prompt, whereas in the package Default leaves
            // the choice to the browser's usual handling, which can prompt the user.
            return e.State == CoreWebView2PermissionState.Allow ? "granted" : "denied";
        }

        string Resolve(string uri) => System.Uri.TryCreate(new Uri(Source), uri, out var u) ? u.AbsoluteUri : uri;

        static string Plain(string html) => Regex.Replace(WebUtility.HtmlDecode(html), @"\s+", " ");

        static string Attribute(string tag, string name) => WebUtility.HtmlDecode(string.Concat(Regex.Match(tag,
            name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase).Groups.Cast<Group>().Skip(1).Select(g => g.Value)));
    }
}
