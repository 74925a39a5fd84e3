/*
 * Drives the whole TalraRel main window through the App helper against the test site at
 * Harness.Site, checking start-up, navigation rules, new windows, notifications, permissions,
 * keys, saved bounds, system-menu commands and window titles. xUnit builds the class anew for each
 * test, so the constructor's settings file naming only that server is in place before every test,
 * and tests needing other settings rewrite it before creating App. UI state is read on the UI
 * thread through app.Ui, and navigations are awaited with Navigated or Harness.Until, since each
 * navigation begins only after its caller returns.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Web.WebView2.Core;

namespace TalraRel.Tests
{
    public class MainFormTests
    {
        static string Site => Harness.Site;

        public MainFormTests() => Harness.WriteSettings($"{{\"server\":\"{Site}\"}}");

        [Fact]
        public void StartShowsHomeWithTheSavedZoomTitleAndDesktopUserAgent()
        {
            // Written before App starts, so start-up has to pick up the saved zoom.
            Harness.WriteSettings($"{{\"server\":\"{Site}\",\"zoom\":1.5}}");
            using var app = new App();
            Assert.Equal(Site + "/#/", app.Source);
            Assert.Equal(1.5, app.Ui(() => app.Web.ZoomFactor));
            Assert.Equal("Inbox — TalraRel", app.Ui(() => app.Form.Text));
            // Run gives JSON, so a string result keeps its quotes, hence the trailing quote here
            // and the quoted object below.
            Assert.EndsWith(" DralalorDesktop/" + Program.AppVersion + " (Windows)\"", app.Run("navigator.userAgent"));
            Assert.Equal("\"object\"", app.Run("typeof DralalorNative"));
            // F5 rebuilds the document, so the second check shows that DralalorNative is defined
            // again on every new document, not only the first.
            app.Navigated(() => app.Key(Keys.F5));
            Assert.Equal("\"object\"", app.Run("typeof DralalorNative"));
        }

        [Fact]
        public void RunTestModeRunsTheScriptOnceAndWritesItsResults()
        {
            var dir = Path.Combine(Harness.Home, "run-test");
            Directory.CreateDirectory(dir);
            // The script logs the address it ran at, takes a snapshot named inbox, goes to an .eml
            // address that the test expects to be saved beside the script as welcome.eml, then to
            // a page, and finally reports success.
            File.WriteAllText(Path.Combine(dir, "script.js"), "__dralalorReport({type: 'test-log', line: 'ran at ' + location.href});"
                + "__dralalorReport({type: 'snapshot', name: 'inbox'}); location.href = '/welcome.eml'; location.href = '/message.html';"
                + "__dralalorReport({type: 'test-result', ok: true});");
            var result = Path.Combine(dir, "result.json");
            // TalraRel.exe runs as its own process under mono with --run-test, the script and the
            // result path, and has 30 seconds to exit.
            using var run = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "TalraRel.exe")}\" --run-test \"{dir}/script.js\" \"{result}\"") { UseShellExecute = false })!;
            Assert.True(run.WaitForExit(30000));
            // result.json holds only the test-result report, log.txt the single line with the home
            // address, and the snapshot is a PNG, whose files always begin with the byte 0x89.
            Assert.Equal("{\"type\":\"test-result\",\"ok\":true}", File.ReadAllText(result));
            Assert.Equal(new[] { "ran at " + Site + "/#/" }, File.ReadAllLines(Path.Combine(dir, "log.txt")));
            Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(dir, "windows-inbox.png"))[0]);
            Assert.StartsWith("From: TalraRel", File.ReadAllText(Path.Combine(dir, "welcome.eml")));
        }

        [Fact]
        public void MailtoArgumentOpensCompose()
        {
            using var app = new App("mailto:ann@example.com");
            // The argument is percent-encoded into the compose query: the colon becomes %3A and
            // the at sign %40.
            Assert.Equal(Site + "/#/?mailto=mailto%3Aann%40example.com", app.Source);
        }

        [Fact]
        public void UnreachableServerShowsTheOfflinePage()
        {
            // The test relies on nothing answering at port 1, so the first load fails to connect
            // and the offline page is shown.
            Harness.WriteSettings("{\"server\":\"http://127.0.0.1:1\"}");
            using var app = new App();
            Assert.Contains(app.Ui(() => app.Core.Blocks), b => b.Text.StartsWith("http://127.0.0.1:1 isn’t answering"));
            Assert.False(app.Navigated(() => app.Click("Try again")).IsSuccess);
            // Try again still fails, and Started shows it was aimed at the server's home address
            // with /#/ added.
            Assert.Contains(("http://127.0.0.1:1/#/", false), app.Ui(() => app.Started));
            app.Click("Server address…");
            app.Close(app.Dialog("Server address"));
            // Closing the dialog without saving leaves the offline page, whose address is
            // about:blank.
            Assert.Equal("about:blank", app.Source);
        }

        [Fact]
        public void ServerDialogSavesANewAddressNormalisedAndLoadsIt()
        {
            Harness.WriteSettings("{\"server\":\"http://127.0.0.1:1\"}");
            using var app = new App();
            // The browser reports the host in lower case; the saved address still counts as the site.
            var upper = Site.Replace("127.0.0.1", "LOCALHOST");
            // A blank entry must leave the saved server unchanged; the second is trimmed and loses
            // its trailing slash but is saved with its upper-case host.
            foreach (var entry in new[] { "  ", " " + upper + "/ " })
            {
                app.Later("ProcessCmdKey", new Message(), Keys.Control | Keys.Oemcomma);
                var dialog = app.Dialog("Server address");
                app.Ui(() => { dialog.Controls.OfType<TextBox>().Single().Text = entry; ((Button)dialog.AcceptButton).PerformClick(); });
                Harness.Until(() => app.Ui(() => dialog.IsDisposed));
                Assert.Equal(entry == "  " ? "http://127.0.0.1:1" : upper, Settings.Server);
            }
            Harness.Until(() => app.Source == upper.ToLowerInvariant() + "/#/");
        }

        [Fact]
        public void NavigationRulesSortAddresses()
        {
            using var app = new App();
            // Site links load in place; a mailto is cancelled and reopened as compose; other
            // sites, tel: links and site pages marked dralalor_browser=1 are handed to the shell.
            Assert.True(app.Navigated(() => app.Click("A message on this site")).IsSuccess);
            Assert.Equal(Site + "/message.html", app.Source);
            Assert.True(app.Cancelled("mailto:ann@example.com"));
            Harness.Until(() => app.Source == Site + "/#/?mailto=mailto%3Aann%40example.com");
            app.HandedToShell(() => app.Core.Navigate("https://example.com/"));
            app.HandedToShell(() => app.Core.Navigate("tel:+15550100"));
            app.HandedToShell(() => app.Core.Navigate(Site + "/help.html?dralalor_browser=1"));
            // ftp is neither loaded nor handed on: the navigation is cancelled and the page stays
            // on compose.
            Assert.Equal(CoreWebView2WebErrorStatus.OperationCanceled, app.Navigated(() => app.Core.Navigate("ftp://example.com/")).WebErrorStatus);
            Assert.Equal(Site + "/#/?mailto=mailto%3Aann%40example.com", app.Source);
            foreach (var inPlace in new[] { "about:blank", "data:text/html,hi", "blob:" + Site + "/1" }) Assert.False(app.Cancelled(inPlace));
        }

        [Fact]
        public void NewWindowsOfTheSiteArePopoutsAndOthersGoToTheShell()
        {
            using var app = new App();
            app.Click("The message in a new window");
            // A site link with target _blank opens a PopoutForm titled after the message page.
            var popout = app.Window(f => f is PopoutForm && f.Text == "Welcome · Dralalor — TalraRel");
            app.Ui(popout.Close);
            app.HandedToShell(() => app.Run("window.open('https://example.com/')"));
        }

        [Fact]
        public void NotifyShowsABalloonWhoseClickOpensItsLink()
        {
            using var app = new App();
            // The balloon form is matched by its type name, and its title and mouse handler are
            // reached through reflection, including non-public members.
            string Title(Form balloon) => (string)balloon.GetType().GetProperty("Title", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(balloon)!;
            app.Run("DralalorNative.postMessage(JSON.stringify({type: 'notify', body: 'From Ann'}))");
            // A notify without a title gets TalraRel as the balloon title.
            app.Window(f => f.GetType().Name == "BalloonWindow" && Title(f) == "TalraRel");
            app.Run("DralalorNative.postMessage(JSON.stringify({type: 'notify', title: 'New mail', link: '/#/inbox/7'}))");
            var balloon = app.Window(f => f.GetType().Name == "BalloonWindow" && Title(f) == "New mail");
            app.Ui(() => balloon.GetType().GetMethod("HandleMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(balloon, new object?[] { null, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) }));
            Harness.Until(() => app.Source == Site + "/#/inbox/7");
        }

        [Fact]
        public void OnlyMicrophoneNotificationsAndClipboardReadAreAllowed()
        {
            using var app = new App();
            app.Run("var r = []; [Notification.requestPermission(), navigator.clipboard.readText(), navigator.mediaDevices.getUserMedia({audio: true}),"
                + "navigator.mediaDevices.getUserMedia({video: true})].forEach(function (p) { p.then(function (s) { r.push(s); }); });");
            // The video request asks for Camera, the only one of the four that is denied.
            Assert.Equal("\"granted,granted,granted,denied\"", app.Run("r.join()"));
        }

        [Fact]
        public void KeysComposeReloadZoomFullScreenAndGoBack()
        {
            using var app = new App();
            app.Navigated(() => app.Key(Keys.Control | Keys.N));
            Assert.Equal(Site + "/#/?mailto=mailto%3A", app.Source);
            foreach (var reload in new[] { Keys.F5, Keys.Control | Keys.R }) app.Navigated(() => app.Key(reload));
            Assert.Equal(Site + "/#/?mailto=mailto%3A", app.Ui(() => app.Started.Last().Uri));
            // One step up from 1 gives 1.1, compared to six places since the result isn't exact in
            // binary; twenty steps down stop at the 0.5 floor and thirty up at the 3 ceiling.
            app.Key(Keys.Control | Keys.Oemplus);
            Assert.Equal(1.1, Settings.Zoom, 6);
            for (var i = 0; i < 20; i++) app.Key(Keys.Control | Keys.OemMinus);
            Assert.Equal(0.5, Settings.Zoom);
            for (var i = 0; i < 30; i++) app.Key(Keys.Control | Keys.Add);
            Assert.Equal(3, app.Ui(() => app.Web.ZoomFactor));
            app.Key(Keys.Control | Keys.D0);
            Assert.Equal(1, Settings.Zoom);
            app.Key(Keys.F11);
            Assert.Equal(FormBorderStyle.None, app.Ui(() => app.Form.FormBorderStyle));
            // The second F11 must restore both the sizable border and the normal window state.
            app.Key(Keys.F11);
            Assert.Equal((FormBorderStyle.Sizable, FormWindowState.Normal), app.Ui(() => (app.Form.FormBorderStyle, app.Form.WindowState)));
            app.Navigated(() => app.Key(Keys.Alt | Keys.Left));
            Assert.Equal(Site + "/#/", app.Source);
        }

        [Fact]
        public void BoundsAreSavedOnCloseAndRestoredWhenOnAScreen()
        {
            var bounds = new Rectangle(20, 30, 900, 640);
            // Disposing the first App closes its window, which is when the bounds are saved.
            using (var app = new App()) app.Ui(() => app.Form.Bounds = bounds);
            using (var app = new App()) Assert.Equal(bounds, app.Ui(() => app.Form.Bounds));
            // Bounds off every screen are ignored: the window is centred on the cursor's screen at
            // 1320 by 860 or the working area if smaller, so a 1920 by 1080 area at 0,0 gives 300,
            // 110, 1320, 860.
            Settings.Bounds = new Rectangle(-5000, -5000, 900, 640);
            using (var app = new App())
            {
                var area = app.Ui(() => Screen.FromPoint(Cursor.Position).WorkingArea);
                var size = new Size(Math.Min(1320, area.Width), Math.Min(860, area.Height));
                Assert.Equal(new Rectangle(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height), app.Ui(() => app.Form.Bounds));
            }
        }

        [Fact]
        public void SystemMenuItemsReloadOpenTheServerDialogAndShowAbout()
        {
            using var app = new App();
            // 0x112 is WM_SYSCOMMAND; BeginInvoke keeps the test thread from waiting on a modal
            // dialog the command opens.
            IAsyncResult Command(int id) => app.Form.BeginInvoke(() => app.Call("WndProc", Message.Create(app.Form.Handle, 0x112, (IntPtr)id, IntPtr.Zero)));
            // 0x1003 reloads, 0x1001 opens the server dialog and 0x1002 the about box.
            Assert.True(app.Navigated(() => Command(0x1003)).IsSuccess);
            Command(0x1001);
            app.Close(app.Dialog("Server address"));
            var shown = Command(0x1002);
            var about = app.Dialog("About TalraRel");
            // The about text is read from a private field of the message box form.
            var text = (string)about.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(about)!;
            Assert.StartsWith("TalraRel " + Program.AppVersion + "\n", text);
            Assert.Contains("Server: " + Site, text);
            app.Close(about, shown);
        }

        [Fact]
        public void TitlesDropTheSiteSuffixAndGenericTitles()
        {
            using var app = new App();
            // Each pair is a page title and the expected window title: the sign-in title shows
            // just TalraRel, and a Dralalor suffix after an em dash or a hyphen becomes an em dash
            // and TalraRel.
            foreach (var (page, window) in new[] { ("TalraRel — Sign in", "TalraRel"), ("Sent — Dralalor", "Sent — TalraRel"), ("Drafts - Dralalor", "Drafts — TalraRel") })
            {
                app.Run($"document.title = '{page}'");
                Assert.Equal(window, app.Ui(() => app.Form.Text));
            }
        }
    }
}
