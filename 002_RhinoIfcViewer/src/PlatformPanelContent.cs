using Microsoft.Web.WebView2.WinForms;

namespace RhinoIfcViewer;

/// <summary>
/// The panel's content: the header bar with the action button above the platform's web view.
/// </summary>
internal sealed class PlatformPanelContent : UserControl
{
    private static readonly Color HeaderColor = Color.FromArgb(243, 244, 246);
    private readonly ToolTip _toolTip = new();

    internal PlatformPanelContent(Uri platformAddress)
    {
        WebView = new WebView2 { Dock = DockStyle.Fill };
        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(6),
            BackColor = HeaderColor
        };
        ActionButton = new HeaderActionButton { ToolTip = _toolTip };
        ActionButton.ApplyTheme(HeaderColor, SystemInformation.HighContrast);
        ActionButton.UpdateVisualState(HeaderActionStateKind.ImportIfc);
        header.Controls.Add(ActionButton);
        // The web view is added first so that the header docks above it.
        Controls.Add(WebView);
        Controls.Add(header);
        WebView.Source = platformAddress;
    }

    internal WebView2 WebView { get; }
    internal HeaderActionButton ActionButton { get; }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _toolTip.Dispose();
        base.Dispose(disposing);
    }
}
