// Test helpers: settings in a folder of their own, the stand-in site served on loopback, and the
// program started on a UI thread of its own through Program.Main.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalraRel.Tests
{
    static class Harness
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "talrarel-tests-" + Process.GetCurrentProcess().Id);
        public static string SettingsFile => Path.Combine(Home, "config", "TalraRel", "settings.json");
        static readonly Lazy<string> site = new(StartSite);
        public static string Site => site.Value;

        // Mono finds the application-data folders through these, so no test touches the user's own.
        [ModuleInitializer]
        internal static void Isolate()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        }

        public static void WriteSettings(string json)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            File.WriteAllText(SettingsFile, json);
        }

        // The server says which free port it took once it is listening.
        static string StartSite()
        {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "site"))) dir = Path.GetDirectoryName(dir)!;
            var server = Process.Start(new ProcessStartInfo("python3", $"-u -m http.server 0 --bind 127.0.0.1 --directory \"{Path.Combine(dir, "stubs", "site")}\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            server.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
            return "http://127.0.0.1:" + Regex.Match(server.StandardOutput.ReadLine()!, @"port (\d+)").Groups[1].Value;
        }

        public static void Until(Func<bool> condition)
        {
            for (var end = DateTime.Now.AddSeconds(20); !condition(); Thread.Sleep(50))
                if (DateTime.Now > end) throw new TimeoutException();
        }
    }

    /// <summary>The program as its users start it, with a handle on its main window.</summary>
    sealed class App : IDisposable
    {
        public static readonly List<Exception> Errors = new();
        public readonly List<(string Uri, bool Cancel)> Started = new();
        public readonly List<CoreWebView2NavigationCompletedEventArgs> Completed = new();
        // Mono's WinForms posts every await's continuation to the first UI thread, so each run of the
        // program takes its turn on that one thread.
        static readonly System.Collections.Concurrent.BlockingCollection<Action> Jobs = new();
        readonly ManualResetEventSlim ended = new();

        static App()
        {
            Application.ThreadException += (_, e) => Errors.Add(e.Exception);
            var ui = new Thread(() => { foreach (var job in Jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public App(params string[] args)
        {
            var others = Application.OpenForms.OfType<MainForm>().ToList();
            Jobs.Add(() =>
            {
                try { typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { args }); }
                finally { ended.Set(); }
            });
            Harness.Until(() => (Form = Application.OpenForms.OfType<MainForm>().Except(others).FirstOrDefault()!) is not null && Ui(() => Core is not null));
            // The window's own handlers are in place once its first page shows; these run after them.
            Harness.Until(() => Ui(() => Core.Blocks.Count) > 0);
            Ui(() =>
            {
                Core.NavigationStarting += (_, e) => Started.Add((e.Uri, e.Cancel));
                Core.NavigationCompleted += (_, e) => Completed.Add(e);
            });
        }

        public MainForm Form { get; private set; } = null!;
        public WebView2 Web => (WebView2)typeof(MainForm).GetField("web", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Form)!;
        public CoreWebView2 Core => Web.CoreWebView2;
        public string Source => Ui(() => Core.Source);
        public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);
        public void Ui(Action a) => Form.Invoke(a);
        public string Run(string script) => Ui(() => Core.ExecuteScriptAsync(script).Result);

        // Calls a member of the main window on its UI thread; Later does not wait, for calls that open a modal window.
        public object? Call(string name, params object[] args) => Ui(() => typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Form, args));
        public void Later(string name, params object[] args) => Form.BeginInvoke(() => Call(name, args));
        public bool Key(Keys keys) => (bool)Call("ProcessCmdKey", new Message(), keys)!;

        // Waits for what the cause adds to one of the lists above and returns it.
        public T After<T>(List<T> list, Action cause)
        {
            var seen = Ui(() => list.Count);
            Ui(cause);
            Harness.Until(() => Ui(() => list.Count) > seen);
            return Ui(() => list[seen]);
        }

        public CoreWebView2NavigationCompletedEventArgs Navigated(Action cause) => After(Completed, cause);

        public bool Cancelled(string uri) => After(Started, () => Core.Navigate(uri)).Cancel;

        // Mono 6.8 cannot open what the window hands to the shell: that throws, and the throw is what shows it.
        public void HandedToShell(Action cause) => Assert.IsType<System.ComponentModel.Win32Exception>(After(Errors, cause));

        public Form Window(Func<Form, bool> which)
        {
            Form? found = null;
            Harness.Until(() => (found = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(which))) is not null);
            return found!;
        }

        // Mono runs queued calls while it shows a window and while it ends a dialog's loop, so a dialog
        // is used only once that loop has disabled the main window, and is closed once the call that
        // opened it has returned: the opener given, or else the program's own, which disposes it.
        public Form Dialog(string title)
        {
            var dialog = Window(f => f.Text == title);
            Harness.Until(() => !Ui(() => Form.Enabled));
            return dialog;
        }

        public void Close(Form dialog, IAsyncResult? opener = null)
        {
            Ui(dialog.Close);
            Harness.Until(() => opener?.IsCompleted ?? Ui(() => dialog.IsDisposed));
        }

        public void Click(string text) => Ui(() =>
        {
            var link = Web.Controls[0].Controls.OfType<LinkLabel>().Single(l => l.Text == text);
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        });

        public void Dispose()
        {
            // Popouts and dialogs a failed test left open go first, so the next run starts clean. Each
            // waits until no dialog's loop holds it: Mono never ends Application.Run for a main
            // window closed inside that loop.
            foreach (var open in Ui(() => Application.OpenForms.Cast<Form>().Reverse().ToList()))
            {
                Harness.Until(() => Ui(() => open.Enabled));
                Ui(() => { if (!open.IsDisposed) open.Close(); });
            }
            ended.Wait();
        }
    }
}
