// Stand-in for the Edge WebView2 browser control: written from this project's callers.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>The browser control: shows the address and the page title as text.</summary>
public class WebView2 : Control
{
    private readonly Label _text = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };

    public WebView2()
    {
        BackColor = SystemColors.Window;
        Controls.Add(_text);
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>Setting the address starts the browser when it has not started yet.</summary>
    public Uri? Source
    {
        get => CoreWebView2 is null ? null : new Uri(CoreWebView2.Source);
        set
        {
            if (value is null) throw new ArgumentNullException(nameof(value));
            Start(null).Navigate(value.AbsoluteUri);
        }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        Start(environment);
        return Task.CompletedTask;
    }

    private CoreWebView2 Start(CoreWebView2Environment? environment)
    {
        if (CoreWebView2 is not null) return CoreWebView2;
        var core = new CoreWebView2();
        core.Changed = () => _text.Text = core.Source + (core.DocumentTitle.Length > 0 ? Environment.NewLine + core.DocumentTitle : string.Empty);
        core.Dispatch = action =>
        {
            if (IsHandleCreated && InvokeRequired) BeginInvoke(action);
            else action();
        };
        CoreWebView2 = core;
        return core;
    }
}
