using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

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
            core.NavigationStarting += (_, e) => OnNavigationStarting(attempt, e);
            core.NavigationCompleted += (_, e) => BrowserNavigationCompletion.TryApply(_lifecycle, attempt, e.NavigationId, e.IsSuccess, OnNavigationCompleted);
            core.NewWindowRequested += (_, e) => _ = _popups.HandleNewWindowRequestedAsync(e, environment, core.Source);
            core.ProcessFailed += (_, _) => OnBrowserFailed(attempt, "The BrasaVan platform view stopped working.");
            core.Navigate(_platformAddress.AbsoluteUri);
        }
        catch (Exception)
        {
            OnBrowserFailed(attempt, "The BrasaVan platform view could not start.");
        }
    }

    private void OnNavigationStarting(long attempt, CoreWebView2NavigationStartingEventArgs e)
    {
        // Only the platform and its sign-in origins are shown; any other address is refused.
        if (!_policy.IsAllowedNavigation(e.Uri))
        {
            e.Cancel = true;
            return;
        }
        if (!_lifecycle.TryBeginNavigation(attempt, e.NavigationId)) return;
        _slowLoad.Start(
            () => attempt == _attempt && _lifecycle.State == BrowserState.Loading,
            () => ShowNotice("The BrasaVan platform is slow to load. It appears here as soon as it responds.", false));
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
}
