/*
 * Hosts a web mail client in a Windows Forms window around a WebView2 control aimed at the server
 * address held by Settings. Settings keeps the server, zoom and window bounds in one JSON file
 * under roaming application data. MainForm reads them at start and rewrites them on zoom changes,
 * server edits and closing. After InitAsync creates the browser environment, each navigation and
 * new-window request is routed: same-origin pages stay inside, marked or foreign links go to the
 * default browser, mailto links become a compose route, and same-origin pop-ups open in a
 * PopoutForm sharing that environment.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace TalraRel
{
    static class Program
    {
        public static string AppVersion
        {
            get
            {
                var v = typeof(Program).Assembly.GetName().Version;
                return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        /// <summary>
        /// Windows Forms and the WebView2 control need a single-threaded apartment on the UI
        /// thread. MainForm gets the arguments, where it looks for a mailto: URL and for --run-test
        /// with a script path and a result path.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm(args));
        }
    }

    static class ApplicationConfiguration
    {
        // What the .NET Windows Forms generator emits, as far as net48 has it.
        public static void Initialize()
        {
            // Visual styles must be enabled before any window exists, which is why Main calls this
            // before constructing MainForm.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>
    /// Gives TextBox a set-only PlaceholderText through an extension block, implemented as a
    /// cue-banner message sent straight to the control's native window.
    /// </summary>
    static class TextBoxExtensions
    {
        const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Unicode marshalling is used because the cue-banner message expects a wide-character
        /// string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Reading box.Handle creates the native window if needed, so the setter works inside an
        /// object initialiser before the box is shown, as ShowServerDialog uses it.
        /// </summary>
        extension(TextBox box)
        {
            // net48's TextBox has no PlaceholderText; the cue banner is what it shows.
            public string PlaceholderText { set => SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, value); }
        }
    }

    /// <summary>
    /// No values are cached: every getter rereads the file and every setter rewrites it whole.
    /// </summary>
    static class Settings
    {
        static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalraRel");
        /// <summary>
        /// This field hides System.IO.File inside the class, which is why the file calls below are
        /// written fully qualified.
        /// </summary>
        static readonly string File = Path.Combine(Dir, "settings.json");

        /// <summary>
        /// Machine-wide registry value first, then the default stamped into the assembly
        /// metadata, then the built-in hosted server.
        /// </summary>
        public static string DefaultServer =>
            Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\TalraRel",
                "Server", null) as string
            ?? typeof(Settings).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "DralalorDefaultServer")?.Value
            ?? "https://talrarel.com";

        /// <summary>
        /// A missing, unreadable or malformed file, or one holding JSON null, gives an empty
        /// dictionary, so each getter falls back to its own default.
        /// </summary>
        public static Dictionary<string, JsonElement> Load()
        {
            try { return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                System.IO.File.ReadAllText(File)) ?? new(); } catch { return new(); }
        }

        // Read-modify-write: saving any one setting must never drop the others.
        static void Save(Dictionary<string, object?> d)
        {
            // Creating the folder first lets the first save succeed on a fresh profile; an
            // existing folder is left as it is.
            Directory.CreateDirectory(Dir);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(d));
        }

        /// <summary>
        /// Turns the stored JSON elements back into plain values so they can be written again
        /// beside a changed key. Numbers become doubles, true and false become bools, and anything
        /// else is read as a string, with JSON null stored as an empty string.
        /// </summary>
        static Dictionary<string, object?> Current()
        {
            var d = new Dictionary<string, object?>();
            foreach (var (k, e) in Load())
                d[k] = e.ValueKind == JsonValueKind.Number ? e.GetDouble()
                    : e.ValueKind == JsonValueKind.True ? true
                    : e.ValueKind == JsonValueKind.False ? false : e.GetString() ?? "";
            return d;
        }

        public static string Normalise(string s)
        {
            s = s.Trim();
            if (s.Length == 0) return s;
            if (!s.StartsWith("http://") && !s.StartsWith("https://")) s = "https://" + s;
            return s.TrimEnd('/');
        }

        public static string Server
        {
            // A stored value that is missing, not a string or empty falls through to
            // DefaultServer. Either way the result is normalised, so callers can append "/#"
            // directly.
            get => Load().TryGetValue("server", out var e)
                && e.ValueKind == JsonValueKind.String && e.GetString()!.Length > 0
                ? Normalise(e.GetString()!) : Normalise(DefaultServer);
            // The normalised form is what gets stored.
            set { var d = Current(); d["server"] = Normalise(value); Save(d); }
        }

        public static double Zoom
        {
            // Both stored and returned values are clamped to 0.5–3, so a hand-edited 5 in the file
            // reads as 3. A missing or non-numeric value gives 1.0.
            get => Load().TryGetValue("zoom", out var e) && e.ValueKind == JsonValueKind.Number
                ? Math.Clamp(e.GetDouble(), 0.5, 3) : 1.0;
            set { var d = Current(); d["zoom"] = Math.Clamp(value, 0.5, 3); Save(d); }
        }

        public static System.Drawing.Rectangle? Bounds
        {
            get
            {
                // Bounds are stored as "x,y,width,height". Any other part count gives null, and
                // the constructor then centres a default window.
                if (!Load().TryGetValue("bounds", out var e) || e.ValueKind != JsonValueKind.String) return null;
                var p = e.GetString()!.Split(',');
                return p.Length == 4
                    ? new System.Drawing.Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]))
                    : null;
            }
            set
            {
                var d = Current();
                // Assigning null leaves earlier bounds in the file in place rather than removing
                // them, though the file is still rewritten.
                if (value is { } b) d["bounds"] = $"{b.X},{b.Y},{b.Width},{b.Height}";
                Save(d);
            }
        }

        /// <summary>
        /// Port appears only when it is not the scheme's default, so a server on port 8443 gives
        /// "host:8443". A server that does not parse as an absolute URI is returned unchanged.
        /// </summary>
        public static string Host =>
            Uri.TryCreate(Server, UriKind.Absolute, out var u)
                ? (u.IsDefaultPort ? u.Host : $"{u.Host}:{u.Port}") : Server;
    }

    sealed class MainForm : Form
    {
        readonly WebView2 web;
        readonly NotifyIcon tray;
        readonly string[] args;
        /// <summary>
        /// Both are set only when --run-test has two following arguments. testOut also marks test
        /// mode elsewhere, redirecting downloads and enabling the test messages.
        /// </summary>
        readonly string? testScript, testOut;
        /// <summary>
        /// NavigationCompleted fires on every navigation, so this flag keeps the test script to a
        /// single run.
        /// </summary>
        bool testStarted;
        /// <summary>
        /// Full screen maximizes the window, so this records whether to return to maximized or to
        /// normal on leaving it.
        /// </summary>
        bool maximizedBeforeFullScreen;

        /// <summary>
        /// Error page for an unreachable server. Each SERVER is replaced with the current server
        /// address, so "Try again" reloads the home route; the second link targets the sentinel
        /// address that OnNavigationStarting turns into the server dialog.
        /// </summary>
        const string Offline = "<!doctype html><meta charset=utf-8><style>body{font:15px 'Segoe UI',system-ui;display:grid;place-items:center;height:100vh;margin:0;background:#fff;color:#16171c}@media(prefers-color-scheme:dark){body{background:#1e1e1e;color:#ececf1}}.c{text-align:center;max-width:420px;padding:24px}.m{width:64px;height:64px;border-radius:15px;background:linear-gradient(135deg,#6d5bff,#8f7dff);display:inline-grid;place-items:center;color:#fff;font-size:30px}h1{font-size:21px;margin:18px 0 6px}p{color:#8a8a8e;line-height:1.45}a{display:inline-block;margin:14px 6px 0;padding:9px 18px;border-radius:8px;background:#6d5bff;color:#fff;text-decoration:none;font-weight:600}a.s{background:transparent;color:#6d5bff;border:1px solid #d8d8dc}</style><div class=c><div class=m>&#9993;</div><h1>Can’t reach TalraRel</h1><p>SERVER isn’t answering. Check your internet connection, or the server address if your TalraRel server has moved.</p><a href='SERVER/#/'>Try again</a><a class=s href='https://dralalor-app/server'>Server address…</a></div>";

        public MainForm(string[] args)
        {
            this.args = args;
            // The script file is read at once. With fewer than two arguments after --run-test,
            // test mode stays off.
            var mi = Array.IndexOf(args, "--run-test");
            if (mi >= 0 && args.Length > mi + 2) { testScript = File.ReadAllText(args[mi + 1]); testOut = args[mi + 2]; }
            Text = "TalraRel";
            // Loaded from an embedded resource; the same icon is reused for the tray and for
            // pop-out windows.
            Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("TalraRel.dralalor.ico")!);
            BackColor = System.Drawing.Color.White;
            MinimumSize = new System.Drawing.Size(760, 520);
            // Manual placement so the Bounds computed below are used exactly as given.
            StartPosition = FormStartPosition.Manual;
            var saved = Settings.Bounds;
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Saved bounds are reused only if they overlap some screen's working area, so a window
            // saved on a monitor that is no longer attached is not restored off-screen. Otherwise
            // a 1320x860 window, cut to the working area, is centred on the cursor's screen; a
            // 1920x1040 working area at 0,0 gives 300,90,1320,860.
            Bounds = saved is { } r && Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r))
                ? r
                : new System.Drawing.Rectangle(wa.X + (wa.Width - Math.Min(1320, wa.Width)) / 2, wa.Y + (wa.Height - Math.Min(860, wa.Height)) / 2,
                    Math.Min(1320, wa.Width), Math.Min(860, wa.Height));
            KeyPreview = true;

            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.White };
            Controls.Add(web);

            tray = new NotifyIcon { Icon = Icon, Text = "TalraRel" };
            // Clicking a balloon activates the window and, when the last notify message carried a
            // link, loads it as a route. Both "/#" and "#" are removed, so "/#/thread/7" becomes
            // "/thread/7", and LoadHome puts back a single "#".
            tray.BalloonTipClicked += (_, _) => { Activate(); if (tray.Tag is string l) LoadHome(l.Replace("/#", "").Replace("#", "")); };

            // Bounds are saved only in the normal state, so a maximized, minimized or full-screen
            // window keeps the last normal bounds. The tray icon is hidden as the window closes.
            FormClosing += (_, _) => { if (WindowState == FormWindowState.Normal) Settings.Bounds = Bounds; tray.Visible = false; };
            // Browser setup waits for the Load event and then runs asynchronously on the UI
            // thread.
            Load += async (_, _) => await InitAsync();
        }

        async Task InitAsync()
        {
            // The browser profile data sits under local application data, apart from the roaming
            // settings file.
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalraRel", "WebView2");
            CoreWebView2Environment env;
            // A missing WebView2 Runtime is the only failure handled here: the user may open the
            // download page, then the form closes.
            try { env = await CoreWebView2Environment.CreateAsync(null, dataDir); }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show("TalraRel needs the Microsoft Edge WebView2 Runtime (built into Windows 11). Open the download page?",
                    "TalraRel", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
                Close();
                return;
            }
            // This environment is later handed to every PopoutForm, so pop-outs share the same
            // browser profile and session.
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            // The suffix marks requests from the desktop shell, for example "DralalorDesktop/1.4.2
            // (Windows)".
            core.Settings.UserAgent = core.Settings.UserAgent + " DralalorDesktop/" + Program.AppVersion + " (Windows)";
            // Developer tools and the status bar are turned off, while the browser's own shortcut
            // keys stay on.
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;
            // Restores the saved zoom; SetZoom writes later changes back.
            web.ZoomFactor = Settings.Zoom;

            core.DocumentTitleChanged += (_, _) => UpdateTitle();
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindow;
            // Microphone, notifications and clipboard read are granted without a prompt; any other
            // permission kind is denied.
            core.PermissionRequested += (_, e) => e.State = e.PermissionKind is
                CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Notifications or CoreWebView2PermissionKind.ClipboardRead
                ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            core.WebMessageReceived += OnMessage;
            // In test mode a download skips the prompt and is saved under its suggested file name
            // beside the result file.
            core.DownloadStarting += (s, e) =>
            {
                if (testOut is not null) { e.ResultFilePath = Path.Combine(Path.GetDirectoryName(testOut)!, Path.GetFileName(e.ResultFilePath)); e.Handled = true; }
            };
            // A failed navigation is replaced by the offline page unless its status is cancelled
            // or unknown. Any other completion may start the test script, so the script runs after
            // the first page that completes.
            core.NavigationCompleted += (_, e) =>
            {
                UpdateTitle();
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                    && e.WebErrorStatus != CoreWebView2WebErrorStatus.Unknown)
                    core.NavigateToString(Offline.Replace("SERVER", Settings.Server));
                else MaybeStartTest();
            };

            // The script is registered for every new document, so DralalorNative exists before
            // page scripts run, including after reloads.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.DralalorNative={postMessage:function(m){window.chrome.webview.postMessage(m)}};");

            // The tray icon appears only after setup succeeds, so balloons can be shown from then
            // on.
            tray.Visible = true;
            // A mailto: argument, matched case-insensitively, opens the compose route with the
            // whole URL escaped into the query, so "mailto:x" gives "/?mailto=mailto%3Ax".
            var startup = args.FirstOrDefault(a => a.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));
            LoadHome(startup is null ? "/" : "/?mailto=" + Uri.EscapeDataString(startup));
        }

        /// <summary>
        /// Routes live after "#" on the server root, so LoadHome("/") opens the server plus "/#/".
        /// Nothing happens before the browser core exists.
        /// </summary>
        void LoadHome(string hash = "/") =>
            web.CoreWebView2?.Navigate(Settings.Server + "/#" + hash);

        bool SameOrigin(string url)
        {
            // The browser reports canonical URLs (lower-case host, no default port), so the stored
            // address is compared in that form.
            var server = Uri.TryCreate(Settings.Server, UriKind.Absolute, out var u) ? u.AbsoluteUri.TrimEnd('/') : Settings.Server;
            // The server must match exactly or be followed by "/", "#" or "?", so a URL whose host
            // merely begins with the server's text is not treated as same origin.
            return url == server || url.StartsWith(server + "/")
                || url.StartsWith(server + "#") || url.StartsWith(server + "?");
        }

        /// <summary>
        /// Checks each top-level navigation in order: the server-dialog sentinel, then links marked
        /// for the external browser, then pages allowed in place. Anything else is cancelled and
        /// handed off.
        /// </summary>
        void OnNavigationStarting(object? s, CoreWebView2NavigationStartingEventArgs e)
        {
            var url = e.Uri;
            // BeginInvoke opens the dialog after this event handler has returned, not inside the
            // WebView2 callback.
            if (url.StartsWith("https://dralalor-app/server")) { e.Cancel = true; BeginInvoke(ShowServerDialog); return; }
            // URLs marked to be opened in the external browser.
            if (url.Contains("dralalor_browser=1"))
            {
                e.Cancel = true;
                // Only http and https URLs are given to the shell here; marked URLs with other
                // schemes are just cancelled.
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return;
            }
            // Same-origin pages and about:, data: and blob: URLs load in place.
            if (SameOrigin(url) || url.StartsWith("about:") || url.StartsWith("data:") || url.StartsWith("blob:")) return;
            e.Cancel = true;
            // mailto links stay in the app as the compose route instead of going to the system
            // mail handler.
            if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) { LoadHome("/?mailto=" + Uri.EscapeDataString(url)); return; }
            // Other schemes are cancelled and not opened.
            if (url.StartsWith("http://") || url.StartsWith("https://") || url.StartsWith("tel:"))
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Every request is marked handled, so WebView2 never opens its own window. Marked links
        /// and non-same-origin http, https or tel links go to the shell; same-origin ones get a
        /// PopoutForm.
        /// </summary>
        void OnNewWindow(object? s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            if (e.Uri.Contains("dralalor_browser=1"))
            {
                e.Handled = true;
                if (e.Uri.StartsWith("http://") || e.Uri.StartsWith("https://"))
                    Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
                return;
            }
            if (SameOrigin(e.Uri))
            {
                // The pop-out reuses this window's environment, so it shares the profile and
                // signed-in session.
                new PopoutForm(e.Uri, web.CoreWebView2.Environment, Icon!).Show();
                e.Handled = true;
            }
            else
            {
                e.Handled = true;
                if (e.Uri.StartsWith("http://") || e.Uri.StartsWith("https://") || e.Uri.StartsWith("tel:"))
                    Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
            }
        }

        void OnMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg;
            // A message that is not a string makes TryGetWebMessageAsString throw and is dropped.
            try { msg = e.TryGetWebMessageAsString(); } catch { return; }
            using var doc = JsonDocument.Parse(msg);
            var r = doc.RootElement;
            // Messages are JSON objects with a "type" field. For "notify", title falls back to
            // "TalraRel" and body to empty.
            var type = r.TryGetProperty("type", out var t) ? t.GetString() : null;
            // Unknown types are ignored. The three test types act only when testOut is set:
            // test-log appends the line to log.txt beside the result file, and snapshot starts a
            // capture without awaiting it.
            if (type == "notify")
            {
                // Only the most recent link is kept; the balloon-click handler reads it from Tag.
                tray.Tag = r.TryGetProperty("link", out var l) ? l.GetString() : null;
                tray.ShowBalloonTip(6000, (r.TryGetProperty("title", out var ti) ? ti.GetString() : null) ?? "TalraRel",
                    (r.TryGetProperty("body", out var b) ? b.GetString() : null) ?? "", ToolTipIcon.None);
            }
            else if (type == "test-log" && testOut is not null)
                File.AppendAllText(Path.Combine(Path.GetDirectoryName(testOut)!, "log.txt"), r.GetProperty("line").GetString() + Environment.NewLine);
            else if (type == "snapshot" && testOut is not null)
                _ = Snapshot(r.GetProperty("name").GetString() ?? "snap");
            else if (type == "test-result" && testOut is not null)
            {
                // The raw message text becomes the result file.
                File.WriteAllText(testOut, msg);
                // Closing is deferred by one second through BeginInvoke so a pending snapshot can
                // finish writing. Closing this main form ends Application.Run and the process.
                BeginInvoke(async () => { await Task.Delay(1000); Close(); });  // let screenshots land
            }
        }

        /// <summary>
        /// Writes windows-&lt;name&gt;.png beside the result file. A null name saves as
        /// windows-snap.png, and a repeated name overwrites the earlier file.
        /// </summary>
        async Task Snapshot(string name)
        {
            var path = Path.Combine(Path.GetDirectoryName(testOut!)!, "windows-" + name + ".png");
            using var fs = File.Create(path);
            await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
        }

        void MaybeStartTest()
        {
            if (testScript is null || testStarted) return;
            // Set before the script is sent, so a navigation completing while it runs does not
            // start it again.
            testStarted = true;
            // __dralalorReport is defined before the script runs. It posts JSON strings, which
            // OnMessage reads with TryGetWebMessageAsString.
            web.CoreWebView2.ExecuteScriptAsync(
                "window.__dralalorReport=function(o){window.chrome.webview.postMessage(JSON.stringify(o))};" + testScript);
        }

        void UpdateTitle()
        {
            // Empty while the browser core does not exist yet.
            var t = web.CoreWebView2?.DocumentTitle ?? "";
            // Titles starting "TalraRel —" count as generic and give the bare app name. Site
            // suffixes are cut, so "Inbox · Dralalor" becomes "Inbox — TalraRel".
            if (t.StartsWith("TalraRel —") || t.StartsWith("TalraRel -")) t = "";
            foreach (var sep in new[] { " · Dralalor", " — Dralalor", " - Dralalor" })
            {
                int i = t.IndexOf(sep, StringComparison.Ordinal);
                if (i >= 0) t = t[..i];
            }
            // An empty title leaves just the app name.
            Text = t.Length > 0 ? t + " — TalraRel" : "TalraRel";
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                // Ctrl+N opens the compose route with an empty mailto, "mailto%3A" being the
                // escaped "mailto:".
                case Keys.Control | Keys.N: LoadHome("/?mailto=mailto%3A"); return true;
                case Keys.F5: case Keys.Control | Keys.R: web.Reload(); return true;
                // Each step is 0.1 and SetZoom clamps, so from 2.95 one more step gives 3.
                case Keys.Control | Keys.Oemplus: case Keys.Control | Keys.Add: SetZoom(web.ZoomFactor + 0.1); return true;
                case Keys.Control | Keys.OemMinus: case Keys.Control | Keys.Subtract: SetZoom(web.ZoomFactor - 0.1); return true;
                // Ctrl+0 resets the zoom factor to 1.
                case Keys.Control | Keys.D0: SetZoom(1); return true;
                case Keys.Control | Keys.Oemcomma: ShowServerDialog(); return true;
                case Keys.F11: ToggleFullScreen(); return true;
                // Alt+Left is reported as handled even when there is no history to go back to.
                case Keys.Alt | Keys.Left: if (web.CanGoBack) web.GoBack(); return true;
            }
            // Unmatched keys go to the base handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Clamps to the same 0.5–3 range as Settings.Zoom and saves the value actually applied.
        /// </summary>
        void SetZoom(double z) { web.ZoomFactor = Math.Clamp(z, 0.5, 3); Settings.Zoom = web.ZoomFactor; }

        /// <summary>
        /// Full screen is a borderless maximized window, and FormBorderStyle None is what marks it.
        /// Leaving restores the border and the earlier maximized or normal state.
        /// </summary>
        void ToggleFullScreen()
        {
            if (FormBorderStyle == FormBorderStyle.None)
            { FormBorderStyle = FormBorderStyle.Sizable; WindowState = maximizedBeforeFullScreen ? FormWindowState.Maximized : FormWindowState.Normal; }
            else
            { maximizedBeforeFullScreen = WindowState == FormWindowState.Maximized; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized; }
        }

        /// <summary>
        /// Modal dialog filled with the current normalised server. Saving text that normalises to
        /// empty changes nothing; otherwise the address is stored and the home route reloads.
        /// </summary>
        void ShowServerDialog()
        {
            using var dlg = new Form
            {
                Text = "Server address", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
                MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new System.Drawing.Size(440, 150), Font = new System.Drawing.Font("Segoe UI", 9.75f),
                BackColor = System.Drawing.Color.White
            };
            var label = new Label { Text = "Your TalraRel server. Hosted customers keep the default; if your server moves, enter the new address.",
                Location = new System.Drawing.Point(16, 14), Size = new System.Drawing.Size(408, 40) };
            var box = new TextBox { Text = Settings.Server, Location = new System.Drawing.Point(16, 60), Width = 408, PlaceholderText = "https://mail.example.com" };
            var save = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(258, 104), Size = new System.Drawing.Size(80, 30) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(344, 104), Size = new System.Drawing.Size(80, 30) };
            dlg.Controls.AddRange(new System.Windows.Forms.Control[] { label, box, save, cancel });
            // Enter triggers Save and Escape triggers Cancel.
            dlg.AcceptButton = save; dlg.CancelButton = cancel;
            if (dlg.ShowDialog(this) == DialogResult.OK && Settings.Normalise(box.Text).Length > 0)
            {
                // The setter normalises, so the raw box text is passed.
                Settings.Server = box.Text;
                LoadHome("/");
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        const int WM_SYSCOMMAND = 0x112, MF_STRING = 0, MF_SEPARATOR = 0x800;
        /// <summary>
        /// IDs for the items added to the system menu; WndProc matches them against the
        /// WM_SYSCOMMAND wParam.
        /// </summary>
        const int ID_SERVER = 0x1001, ID_ABOUT = 0x1002, ID_RELOAD = 0x1003;

        /// <summary>
        /// Appends a separator and three items to the window's system menu whenever the handle is
        /// created.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            var menu = GetSystemMenu(Handle, false);
            AppendMenu(menu, MF_SEPARATOR, 0, "");
            AppendMenu(menu, MF_STRING, ID_RELOAD, "Reload\tCtrl+R");
            AppendMenu(menu, MF_STRING, ID_SERVER, "Server address…\tCtrl+,");
            AppendMenu(menu, MF_STRING, ID_ABOUT, "About TalraRel");
        }

        /// <summary>
        /// Handles the added system-menu items; every other message, including built-in system
        /// commands, goes to the base.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND)
            {
                switch (m.WParam.ToInt32())
                {
                    case ID_SERVER: ShowServerDialog(); return;
                    case ID_RELOAD: web.Reload(); return;
                    case ID_ABOUT:
                        // The About box shows the version and the current server address.
                        MessageBox.Show(this, $"TalraRel {Program.AppVersion}\n"
                            + "Every reply drafted before you read it. Nothing sent without you.\n\n"
                            + $"Server: {Settings.Server}\n\n"
                            + "talrarel.com\ninfo@talrarel.com · support@talrarel.com",
                            "About TalraRel");
                        return;
                }
            }
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// Window for same-origin pop-ups on the main window's environment. It adds no navigation,
    /// permission or message handlers and no DralalorNative script.
    /// </summary>
    sealed class PopoutForm : Form
    {
        public PopoutForm(string url, CoreWebView2Environment env, Icon icon)
        {
            Text = "TalraRel";
            Icon = icon;
            Size = new System.Drawing.Size(980, 820);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.White;
            var w = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = System.Drawing.Color.White };
            Controls.Add(w);
            Load += async (_, _) =>
            {
                await w.EnsureCoreWebView2Async(env);
                // The user-agent gets the same desktop suffix as the main window.
                w.CoreWebView2.Settings.UserAgent = w.CoreWebView2.Settings.UserAgent + " DralalorDesktop/" + Program.AppVersion + " (Windows)";
                w.CoreWebView2.DocumentTitleChanged += (_, _) =>
                    Text = string.IsNullOrEmpty(w.CoreWebView2.DocumentTitle) ? "TalraRel" : w.CoreWebView2.DocumentTitle + " — TalraRel";
                // Navigation starts only after the title handler is attached, so the first title
                // is caught.
                w.CoreWebView2.Navigate(url);
            };
        }
    }
}
