// Stands in for Microsoft's WebView2 control off Windows, where there is no WebView2 runtime: the control
// itself shows no page. Its CoreWebView2 serves the page over HTTP on 127.0.0.1 and hands it to a real
// browser on this machine (see CoreWebView2.cs for the endpoints). The control shows the address.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    readonly Label _note = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray,
        Font = new Font(FontFamily.GenericSansSerif, 11f) };

    public WebView2() => Controls.Add(_note);

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set { BackColor = value; _note.ForeColor = value.GetBrightness() < 0.5f ? Color.Gainsboro : Color.DimGray; }
    }

    /// <summary>No runtime to start: only the CoreWebView2 is made.</summary>
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment(), t => _note.Text = t);
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Shutdown();
        base.Dispose(disposing);
    }
}
