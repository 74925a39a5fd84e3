// Stand-in for the WinForms control of the Microsoft.Web.WebView2 package, for systems without the
// Edge WebView2 runtime: it shows the page's address, title and text, and its links as links that
// can be clicked. Only the members that TalraRel uses.
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Shows the page as a top-down list of labels, rebuilt by Render from the address, title and
    /// Blocks, with links as LinkLabels that call CoreWebView2.Click; ZoomFactor only scales the
    /// font, where the package zooms the rendered page.
    /// </summary>
    public class WebView2 : Control
    {
        readonly FlowLayoutPanel page = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
        double zoom = 1;

        public WebView2()
        {
            Controls.Add(page);
        }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = page.BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;
        public bool CanGoBack => CoreWebView2?.CanGoBack ?? false;

        public double ZoomFactor
        {
            get => zoom;
            set { zoom = value; Render(); }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) =>
            CoreWebView2 ??= new CoreWebView2(this, environment ?? await CoreWebView2Environment.CreateAsync());

        public void GoBack() => CoreWebView2?.GoBack();
        public void Reload() => CoreWebView2?.Reload();

        internal void Render()
        {
            foreach (var line in page.Controls.Cast<Control>().ToList()) line.Dispose();
            if (CoreWebView2 is not { } core) return;
            var font = new Font(FontFamily.GenericSansSerif, (float)(10 * zoom));
            foreach (var (text, href, blank) in core.Blocks.Prepend((core.DocumentTitle, null, false)).Prepend((core.Source, null, false)))
            {
                var line = href is null ? new Label() : new LinkLabel();
                line.Text = text;
                line.Font = font;
                line.AutoSize = true;
                line.MaximumSize = new Size(Math.Max(200, Width - 48), 0);
                line.Margin = new Padding(0, 0, 0, 8);
                if (line is LinkLabel link) link.LinkClicked += (_, _) => core.Click(href!, blank);
                page.Controls.Add(line);
            }
        }

        internal void SavePreview(Stream stream, ImageFormat format)
        {
            using var image = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            foreach (Control line in page.Controls) line.DrawToBitmap(image, line.Bounds);
            image.Save(stream, format);
        }
    }
}
