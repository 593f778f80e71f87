using BrasaVan.Integration.Upload;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Rhino;

namespace RhinoIfcViewer;

/// <summary>
/// The panel's content: the header bar with the action button above the platform's web view.
/// </summary>
internal sealed class PlatformPanelContent : UserControl
{
    private static readonly Color HeaderColor = Color.FromArgb(243, 244, 246);
    private readonly ToolTip _toolTip = new();

    internal PlatformPanelContent(Uri platformAddress, HeaderExportOperation operation)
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
        AddHeaderController(header, operation);
        // The web view is added first so that the header docks above it.
        Controls.Add(WebView);
        Controls.Add(header);
        _ = StartAsync(platformAddress);
    }

    internal WebView2 WebView { get; }
    internal HeaderActionButton ActionButton { get; }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
            _bridge?.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Page bridge, upload opening and header controller
    private HeaderActionController _controller = null!;
    private RhinoSourceBridge? _bridge;

    /// <summary>Streams exports to the platform page once it says it is ready.</summary>
    internal RhinoSourceBridge Bridge => _bridge ??= new(PostToPageAsync);

    private void AddHeaderController(FlowLayoutPanel header, HeaderExportOperation operation)
    {
        var upload = new Button { Text = "Upload & Open", UseMnemonic = false, AutoSize = true };
        var status = new Label { AutoSize = true, UseMnemonic = false, Margin = new Padding(3, 6, 3, 0) };
        _toolTip.SetToolTip(upload, "Upload the latest exported IFC file to BrasaVan and open it here.");
        header.Controls.Add(upload);
        header.Controls.Add(status);
        // The status line runs below the buttons and wraps at the header's width.
        header.SetFlowBreak(upload, true);
        header.Resize += (_, _) => status.MaximumSize = new Size(Math.Max(header.ClientSize.Width - 24, 0), 0);
        _controller = new HeaderActionController(operation, ActionButton, upload, status);
    }

    /// <summary>The browser starts, the bridge follows its navigations and messages, then it opens the platform.</summary>
    private async Task StartAsync(Uri platformAddress)
    {
        await WebView.EnsureCoreWebView2Async();
        var core = WebView.CoreWebView2!;
        core.NavigationStarting += (_, e) => { if (!e.Cancel) Bridge.NavigationStarting(core, e.NavigationId); };
        core.NavigationCompleted += (_, e) => Bridge.NavigationCompleted(core, e.NavigationId, core.Source, e.IsSuccess);
        core.SourceChanged += (_, e) => Bridge.SourceAddressChanged(core, core.Source, e.IsNewDocument);
        core.WebMessageReceived += (_, e) => _ = Bridge.ReceiveAsync(core, e.Source, core.Source, e.WebMessageAsJson);
        WebView.Source = platformAddress;
    }

    private Task<bool> PostToPageAsync(string json, Func<bool> isCurrent, CancellationToken token) =>
        UiDispatchOperation.DispatchAsync(Dispatch, () => isCurrent() && !IsDisposed, () =>
        {
            WebView.CoreWebView2!.PostWebMessageAsJson(json);
            return true;
        }, token);

    /// <summary>Shows the operation's state, on the UI thread.</summary>
    internal void UpdateHeader()
    {
        if (InvokeRequired) BeginInvoke(new Action(UpdateHeader));
        else if (!IsDisposed) _controller.Update();
    }

    /// <summary>
    /// Navigates the web view to the upload's page when the navigation policy allows it and the link
    /// is still current; true once the page has loaded while the link is still current.
    /// </summary>
    internal async Task<bool> OpenUploadAsync(IfcUploadResult upload, Func<bool> isCurrent, CancellationToken token)
    {
        string address = upload.OpenUrl.AbsoluteUri;
        var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ulong navigation = 0;
        void Started(object? sender, CoreWebView2NavigationStartingEventArgs e) { if (navigation == 0 && e.Uri == address) navigation = e.NavigationId; }
        void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs e) { if (e.NavigationId == navigation) loaded.TrySetResult(e.IsSuccess); }
        var core = WebView.CoreWebView2;
        if (core is null) return false;
        core.NavigationStarting += Started;
        core.NavigationCompleted += Completed;
        try
        {
            return await UiDispatchOperation.DispatchAsync(Dispatch, () => isCurrent() && !IsDisposed, () =>
                {
                    if (!new PlatformNavigationPolicy(BrasaVanConfig.ApprovedOrigins).IsAllowedNavigation(address)) return false;
                    core.Navigate(address);
                    return true;
                }, token)
                && await loaded.Task.WaitAsync(token) && isCurrent();
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            core.NavigationStarting -= Started;
            core.NavigationCompleted -= Completed;
        }
    }

    private static void Dispatch(Action action) => RhinoApp.InvokeOnUiThread(action);
    #endregion
}
