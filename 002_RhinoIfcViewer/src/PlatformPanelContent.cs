using BrasaVan.Integration.Models;
using BrasaVan.Integration.Upload;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Rhino;

namespace RhinoIfcViewer;

/// <summary>
/// The panel's content: the header bar with the action button above the platform's web view.
/// Every browser event is checked against the attempt that subscribed it, so events of a browser
/// that failed and was replaced change nothing.
/// </summary>
internal sealed class PlatformPanelContent : UserControl
{
    private static readonly Color HeaderColor = Color.FromArgb(243, 244, 246);
    private readonly ToolTip _toolTip = new();
    private readonly BrowserLifecycleState _lifecycle = new();
    private readonly PlatformNavigationPolicy _policy = new(BrasaVanConfig.ApprovedOrigins);
    private readonly FlowLayoutPanel _noticeBar = new() { Dock = DockStyle.Top, AutoSize = true, Visible = false, BackColor = Color.FromArgb(255, 243, 205) };
    private readonly Label _noticeText = new() { AutoSize = true, Margin = new Padding(6), UseMnemonic = false };
    private readonly Button _tryAgainButton = new() { Text = "Try again", AutoSize = true };
    private readonly Button _expandButton = new() { AutoSize = true };
    private AuthenticationPopupCoordinator _popups = null!;
    private SlowLoadNotification _slowLoad = null!;
    private ExpandedPlatformWindow? _expandedWindow;
    private PanelPresentationMode _mode = PanelPresentationMode.Panel;
    private Uri _platformAddress = null!;
    private long _attempt;

    /// <summary>The slow-load notice's delay; tests shorten it.</summary>
    internal static Func<TimeSpan, CancellationToken, Task> SlowLoadDelay = Task.Delay;

    internal PlatformPanelContent(Uri platformAddress, HeaderExportOperation operation, DocumentRevisionState revisions)
    {
        _revisions = revisions;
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
        Controls.Add(_noticeBar);
        Controls.Add(header);
        JoinBrowser(header, platformAddress);
    }

    internal WebView2 WebView { get; private set; }
    internal HeaderActionButton ActionButton { get; }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
            DisposeBrowser();
            _bridge?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void JoinBrowser(Control header, Uri platformAddress)
    {
        header.Controls.Add(_expandButton);
        _platformAddress = platformAddress;
        _popups = new AuthenticationPopupCoordinator(this, _policy);
        _slowLoad = new SlowLoadNotification(SlowLoadDelay, action => BeginInvoke(action));
        _noticeBar.Controls.Add(_noticeText);
        _noticeBar.Controls.Add(_tryAgainButton);
        _tryAgainButton.Click += (_, _) => _ = StartBrowserAsync();
        _expandButton.Click += (_, _) => ToggleExpanded();
        ShowMode(PanelPresentationMode.Panel);
        _ = StartBrowserAsync();
    }

    /// <summary>
    /// Starts an attempt: a new browser (a failed one is not reused) with the profile folder,
    /// navigated to the platform. Failures are reported in the panel, never thrown.
    /// </summary>
    private async Task StartBrowserAsync()
    {
        if (!_lifecycle.TryBeginInitialization(out long attempt)) return;
        _attempt = attempt;
        _noticeBar.Visible = false;
        if (WebView.CoreWebView2 is not null) ReplaceWebView();
        try
        {
            string profile = BrowserProfilePath.Build(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            var environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await WebView.EnsureCoreWebView2Async(environment);
            if (!_lifecycle.TryMarkInitialized(attempt)) return;
            var core = WebView.CoreWebView2!;
            core.NavigationStarting += (_, e) => { if (OnNavigationStarting(attempt, e)) Bridge.NavigationStarting(core, e.NavigationId); };
            core.NavigationCompleted += (_, e) => BrowserNavigationCompletion.TryApply(_lifecycle, attempt, e.NavigationId, e.IsSuccess, () =>
            {
                OnNavigationCompleted();
                Bridge.NavigationCompleted(core, e.NavigationId, core.Source, e.IsSuccess);
            });
            core.SourceChanged += (_, e) => { if (attempt == _attempt) Bridge.SourceAddressChanged(core, core.Source, e.IsNewDocument); };
            core.WebMessageReceived += (_, e) => { if (attempt == _attempt) _ = Bridge.ReceiveAsync(core, e.Source, core.Source, e.WebMessageAsJson); };
            core.NewWindowRequested += (_, e) => _ = _popups.HandleNewWindowRequestedAsync(e, environment, core.Source);
            core.ProcessFailed += (_, _) => OnBrowserFailed(attempt, "The BrasaVan platform view stopped working.");
            core.Navigate(_platformAddress.AbsoluteUri);
        }
        catch (Exception)
        {
            OnBrowserFailed(attempt, "The BrasaVan platform view could not start.");
        }
    }

    /// <summary>True when the navigation goes ahead as the current attempt's.</summary>
    private bool OnNavigationStarting(long attempt, CoreWebView2NavigationStartingEventArgs e)
    {
        // Only the platform and its sign-in origins are shown; any other address is refused.
        if (!_policy.IsAllowedNavigation(e.Uri))
        {
            e.Cancel = true;
            return false;
        }
        if (!_lifecycle.TryBeginNavigation(attempt, e.NavigationId)) return false;
        _slowLoad.Start(
            () => attempt == _attempt && _lifecycle.State == BrowserState.Loading,
            () => ShowNotice("The BrasaVan platform is slow to load. It appears here as soon as it responds.", false));
        return true;
    }

    private void OnNavigationCompleted()
    {
        _slowLoad.Cancel();
        _noticeBar.Visible = false;
    }

    private void OnBrowserFailed(long attempt, string message)
    {
        if (!_lifecycle.TryFail(attempt)) return;
        _slowLoad.Cancel();
        ShowNotice(message, true);
    }

    private void ShowNotice(string message, bool offerRetry)
    {
        _noticeText.Text = message;
        _tryAgainButton.Visible = offerRetry;
        _noticeBar.Visible = true;
    }

    /// <summary>The new web view takes the failed one's place, in the panel or the expanded window.</summary>
    private void ReplaceWebView()
    {
        var failed = WebView;
        WebView = new WebView2 { Dock = DockStyle.Fill };
        Host(failed.Parent ?? this);
        failed.Dispose();
    }

    private void Host(Control parent)
    {
        parent.Controls.Add(WebView);
        // Docked last, so that it fills what the header and the notice leave.
        parent.Controls.SetChildIndex(WebView, 0);
    }

    private void ToggleExpanded()
    {
        if (_mode == PanelPresentationMode.Expanded)
        {
            _expandedWindow?.Close();
            return;
        }
        _expandedWindow = new ExpandedPlatformWindow();
        _expandedWindow.FormClosed += OnExpandedWindowClosed;
        Host(_expandedWindow);
        ShowMode(PanelPresentationMode.Expanded);
        _expandedWindow.ShowExpanded(this);
    }

    private void OnExpandedWindowClosed(object? sender, FormClosedEventArgs e)
    {
        _expandedWindow = null;
        Host(this);
        ShowMode(PanelPresentationMode.Panel);
    }

    private void ShowMode(PanelPresentationMode mode)
    {
        _mode = mode;
        _expandButton.Text = mode == PanelPresentationMode.Expanded ? "Back to panel" : "Expand";
    }

    private void DisposeBrowser()
    {
        _mode = PanelPresentationMode.Disposed;
        _popups.Dispose();
        _slowLoad.Dispose();
        _lifecycle.Dispose();
        if (_expandedWindow is not null)
        {
            _expandedWindow.FormClosed -= OnExpandedWindowClosed;
            _expandedWindow.Dispose();
        }
        WebView.Dispose();
    }

    #region Page bridge, upload opening and header controller
    private HeaderActionController _controller = null!;
    private RhinoSourceBridge? _bridge;

    private readonly DocumentRevisionState _revisions;

    /// <summary>
    /// Streams exports to the platform page once it says it is ready, and writes the page's edits
    /// back through a writer made on the UI thread for the exported document.
    /// </summary>
    internal RhinoSourceBridge Bridge => _bridge ??= new(PostToPageAsync, (receipt, stamp, context) =>
        InvokeRequired ? (INativeReverseBinding)Invoke(new Func<INativeReverseBinding>(() => Writer(receipt, stamp, context))) : Writer(receipt, stamp, context));

    private INativeReverseBinding Writer(ExportIdentityReceipt receipt, ExportRevisionStamp stamp, Func<bool> context) =>
        RhinoDoc.FromRuntimeSerialNumber(stamp.DocumentSerial) is { } document
            ? new RhinoObjectDeltaWriter(document, receipt, stamp, _revisions, context) : null!;

    private void AddHeaderController(FlowLayoutPanel header, HeaderExportOperation operation)
    {
        var upload = new Button { Text = "Upload & Open", UseMnemonic = false, AutoSize = true };
        var status = new Label { AutoSize = true, UseMnemonic = false, Margin = new Padding(3, 6, 3, 0) };
        _toolTip.SetToolTip(upload, "Upload the latest exported IFC file to BrasaVan and open it here.");
        header.Controls.Add(upload);
        header.Controls.Add(status);
        // The status line stays last, a row of its own below the buttons as wide as the header, wrapping there.
        header.ControlAdded += (_, _) => header.Controls.SetChildIndex(status, header.Controls.Count - 1);
        header.Resize += (_, _) => status.MinimumSize = status.MaximumSize = new Size(Math.Max(header.ClientSize.Width - 24, 0), 0);
        _controller = new HeaderActionController(operation, ActionButton, upload, status);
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
                    if (!_policy.IsAllowedNavigation(address)) return false;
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
