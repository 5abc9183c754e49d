// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the Edge WebView2 control), which cannot
// run here: it hosts the stand-in CoreWebView2 and shows the address and title of what it loaded.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public WebView2()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync(), () =>
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Invalidate));
        });
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (CoreWebView2 is null) return;
        var text = BackColor.GetBrightness() < 0.5 ? Color.White : Color.Black;
        using var title = new Font(Font.FontFamily, 20, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle, title, new Point(24, 24), text);
        TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, new Point(24, 72), text);
    }
}
