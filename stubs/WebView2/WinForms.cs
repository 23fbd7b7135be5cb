// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), which cannot run under
// Mono. It shows the address, the page's text scaled by ZoomFactor, the page's links as clickable
// links, and the messages the app posted to the page.
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly Label _address = new() { Dock = DockStyle.Top, Height = 24, Padding = new Padding(6, 4, 6, 0), BackColor = Color.FromArgb(240, 240, 240), UseMnemonic = false };
    private readonly FlowLayoutPanel _page = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12), BackColor = Color.White };
    private double _zoomFactor = 1.0;
    private Font? _font;

    public WebView2()
    {
        Controls.Add(_page);
        Controls.Add(_address);
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    public double ZoomFactor
    {
        get => _zoomFactor;
        set { _zoomFactor = value; Render(); }
    }

    public Uri? Source
    {
        get => CoreWebView2 is null ? null : new Uri(CoreWebView2.Address);
        set { if (value is not null) CoreWebView2?.Navigate(value.ToString()); }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
        return Task.CompletedTask;
    }

    public void NavigateToString(string htmlContent) => CoreWebView2?.NavigateToString(htmlContent);

    // The text wraps at the view's width, so a hidden view that is shown later lays it out again.
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Render();
    }

    internal void Render()
    {
        if (CoreWebView2 is not { } core) return;
        _address.Text = core.Address;
        _page.SuspendLayout();
        foreach (var old in _page.Controls.Cast<Control>().ToArray()) old.Dispose();
        // The old labels are gone, so their font goes too; Render runs on every resize.
        _font?.Dispose();
        var font = _font = new Font(FontFamily.GenericSansSerif, (float)(10 * _zoomFactor));
        var width = Math.Max(200, _page.ClientSize.Width - 40);
        _page.Controls.Add(new Label { Text = CoreWebView2.PlainText(core.Html), AutoSize = true, MaximumSize = new Size(width, 0), Font = font, UseMnemonic = false });
        foreach (var (text, href, newWindow) in CoreWebView2.Links(core.Html))
        {
            var link = new LinkLabel { Text = text, AutoSize = true, Font = font, UseMnemonic = false, Margin = new Padding(3, 6, 3, 0) };
            link.LinkClicked += (_, _) => core.FollowLink(href, newWindow);
            _page.Controls.Add(link);
        }
        foreach (var message in core.Messages)
            _page.Controls.Add(new Label { Text = "postMessage: " + message, AutoSize = true, MaximumSize = new Size(width, 0), Font = font, ForeColor = Color.DimGray, UseMnemonic = false, Margin = new Padding(3, 10, 3, 0) });
        _page.ResumeLayout(true);
    }
}
