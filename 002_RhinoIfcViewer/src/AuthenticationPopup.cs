/*
 * Opens a web page's new-window requests in a separate titled form with its own WebView2, and
 * shows the sign-in status in a label above the page. The coordinator receives each request and,
 * in order, drops it after disposal, brings back an already open popup, or rejects it when the
 * navigation policy disallows it. Otherwise it takes a deferral and shows a new popup, then
 * initializes the popup's WebView2 with the caller's environment and restricts its settings. It
 * then wires event handlers that ignore any popup that is no longer current, and binds the popup
 * as the request's new window. Completing the deferral is wrapped in a PopupRequestLifetime, which
 * is completed in a finally block or disposed when the form closes or the coordinator is disposed.
 */
#nullable enable
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RhinoIfcViewer;

internal sealed class AuthenticationPopup : Form
{
    private readonly Label _feedbackLabel;
    /// <summary>
    /// Status model shared with the coordinator's event handlers; the label only ever shows its
    /// Message, copied in the constructor and in UpdateFeedback.
    /// </summary>
    private readonly AuthenticationPopupState _state = new();

    internal AuthenticationPopup(Control owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        // Visible top-level identity: a titled window with a taskbar presence.
        Text = "BrasaVan — Sign In";
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(580, 720);
        MinimumSize = new Size(420, 520);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = SystemColors.Window;

        // Created without a CoreWebView2; the coordinator initializes it with
        // EnsureCoreWebView2Async after the form is shown.
        ChildWebView = new WebView2
        {
            Dock = DockStyle.Fill,
            Visible = true,
            TabIndex = 0
        };

        _feedbackLabel = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Padding = new Padding(8),
            Text = _state.Message,
            AccessibleName = "Sign-in status",
            UseMnemonic = false
        };

        // Two rows: the status label takes its natural height on top, and the web view fills the
        // rest.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(_feedbackLabel, 0, 0);
        layout.Controls.Add(ChildWebView, 0, 1);
        Controls.Add(layout);
    }

    internal WebView2 ChildWebView { get; }

    /// <summary>
    /// Lets the caller mutate the shared state, then copies its Message into the label; does
    /// nothing once the form is disposing or disposed, and swallows any exception so the WebView2
    /// event handlers that call it cannot throw.
    /// </summary>
    internal void UpdateFeedback(Action<AuthenticationPopupState> update)
    {
        if (IsDisposed || Disposing) return;
        try
        {
            update(_state);
            _feedbackLabel.Text = _state.Message;
        }
        catch
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The state is closed before the web view it reports on is disposed.
            _state.Close();
            ChildWebView.Dispose();
        }
        base.Dispose(disposing);
    }
}

internal sealed class AuthenticationPopupCoordinator : IDisposable
{
    private readonly Control _ownerControl;
    private readonly PlatformNavigationPolicy _navigationPolicy;
    /// <summary>
    /// At most one popup is tracked; a second request while this is open only reactivates it.
    /// </summary>
    private AuthenticationPopup? _activePopup;
    /// <summary>
    /// Lifetime of a request that is still being bound; it is cleared by the finally block, by a
    /// form close, or by Dispose.
    /// </summary>
    private PopupRequestLifetime? _pendingLifetime;
    private bool _isDisposed;

    internal AuthenticationPopupCoordinator(
        Control ownerControl,
        PlatformNavigationPolicy navigationPolicy)
    {
        _ownerControl = ownerControl ?? throw new ArgumentNullException(nameof(ownerControl));
        _navigationPolicy = navigationPolicy
                            ?? throw new ArgumentNullException(nameof(navigationPolicy));
    }

    internal bool HasActivePopup
    {
        get
        {
            var popup = _activePopup;
            return popup is not null && !popup.IsDisposed;
        }
    }

    internal async Task HandleNewWindowRequestedAsync(
        CoreWebView2NewWindowRequestedEventArgs e,
        CoreWebView2Environment environment,
        string? openerAddress)
    {
        if (_isDisposed)
        {
            // Marking the request handled without setting NewWindow means no new window is
            // created.
            e.Handled = true;
            return;
        }

        // The request is consumed and the open popup is restored if minimized and activated, so
        // repeated clicks do not stack windows.
        var existing = _activePopup;
        if (existing is not null && !existing.IsDisposed)
        {
            e.Handled = true;
            if (_activePopup.WindowState == FormWindowState.Minimized)
                _activePopup.WindowState = FormWindowState.Normal;
            _activePopup.Activate();
            return;
        }

        if (!_navigationPolicy.IsAllowedPopupRequest(
                e.Uri,
                openerAddress,
                e.IsUserInitiated))
        {
            e.Handled = true;
            return;
        }

        // The deferral keeps the request open across the awaits below, because NewWindow can only
        // be bound after the child's CoreWebView2 exists.
        var deferral = e.GetDeferral();
        e.Handled = true;

        AuthenticationPopup? popup = null;
        // The lambda captures the popup variable, so a failure to complete the deferral is
        // reported in whichever popup exists by then.
        var requestLifetime = new PopupRequestLifetime(() =>
        {
            try
            {
                deferral.Complete();
            }
            catch
            {
                popup?.UpdateFeedback(state => state.ReportEventFailure());
            }
        });
        _pendingLifetime = requestLifetime;

        try
        {
            popup = new AuthenticationPopup(_ownerControl);
            _activePopup = popup;
            // Subscribed before Show so that a close at any point, even during initialization,
            // clears the active popup and disposes the pending lifetime.
            popup.FormClosed += OnPopupFormClosed;

            // Show the titled popup before awaiting
            // EnsureCoreWebView2Async and binding e.NewWindow.
            popup.Show(_ownerControl);
            await popup.ChildWebView.EnsureCoreWebView2Async(environment);
            // Everything may have changed during the await: the coordinator or owner disposed, the
            // form closed, or the lifetime no longer allowing binding. In those cases the new
            // popup is thrown away instead of being bound.
            if (_isDisposed
                || !requestLifetime.CanBind
                || popup.IsDisposed
                || _ownerControl.IsDisposed)
            {
                popup.Dispose();
                if (ReferenceEquals(_activePopup, popup))
                    _activePopup = null;
                return;
            }

            var childCore = popup.ChildWebView.CoreWebView2;
            // The popup page gets no host objects and cannot post web messages to the host.
            childCore.Settings.AreHostObjectsAllowed = false;
            childCore.Settings.IsWebMessageEnabled = false;
            childCore.NavigationStarting += (sender, navArgs) =>
            {
                // Events from a stale popup, or from a sender other than this child core, cancel
                // the navigation.
                if (!IsCurrentPopup(popup, childCore, sender))
                {
                    navArgs.Cancel = true;
                    return;
                }
                try
                {
                    // Every navigation in the popup, not just the first, is checked by the policy,
                    // and the state records whether it was allowed and whether it is about:blank.
                    var allowed = _navigationPolicy.IsAllowedNavigation(navArgs.Uri);
                    navArgs.Cancel = !allowed;
                    var isBlank = string.Equals(
                        navArgs.Uri,
                        "about:blank",
                        StringComparison.OrdinalIgnoreCase);
                    popup.UpdateFeedback(state =>
                        state.BeginNavigation(navArgs.NavigationId, allowed, isBlank));
                }
                catch
                {
                    // Any failure while deciding blocks the navigation instead of letting it
                    // proceed.
                    navArgs.Cancel = true;
                    popup.UpdateFeedback(state => state.ReportEventFailure());
                }
            };
            childCore.NavigationCompleted += (sender, navArgs) =>
            {
                if (!IsCurrentPopup(popup, childCore, sender)) return;
                popup.UpdateFeedback(state =>
                    state.CompleteNavigation(navArgs.NavigationId, navArgs.IsSuccess));
            };
            childCore.ProcessFailed += (sender, _) =>
            {
                if (!IsCurrentPopup(popup, childCore, sender)) return;
                popup.UpdateFeedback(state => state.ReportProcessFailure());
            };
            childCore.WindowCloseRequested += (sender, _) =>
            {
                if (!IsCurrentPopup(popup, childCore, sender)) return;
                // Closing the form raises FormClosed, so OnPopupFormClosed does the cleanup.
                try { popup.Close(); }
                catch { popup.UpdateFeedback(state => state.ReportEventFailure()); }
            };

            // Hands this child core to the opener's request, so the requested page loads in the
            // popup.
            e.NewWindow = childCore;
            popup.UpdateFeedback(state => state.MarkBound());
        }
        catch
        {
            // A failure is shown only while this popup is still the current one.
            if (popup is not null && !popup.IsDisposed && ReferenceEquals(_activePopup, popup))
                popup.UpdateFeedback(state => state.ReportInitializationFailure());
        }
        finally
        {
            // Runs on every path, including the early return and exceptions; the pending field is
            // cleared only if no newer request has replaced it.
            requestLifetime.Complete();
            if (ReferenceEquals(_pendingLifetime, requestLifetime))
                _pendingLifetime = null;
        }
    }

    /// <summary>
    /// True only while the coordinator, owner and popup are all alive, this popup is still the
    /// active one, and the event came from the expected core.
    /// </summary>
    private bool IsCurrentPopup(
        AuthenticationPopup popup,
        CoreWebView2 expectedSender,
        object? sender)
    {
        return !_isDisposed
               && !_ownerControl.IsDisposed
               && !popup.IsDisposed
               && !popup.Disposing
               && ReferenceEquals(_activePopup, popup)
               && ReferenceEquals(expectedSender, sender);
    }

    private void OnPopupFormClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender is not AuthenticationPopup popup) return;
        // Unsubscribes first, so a popup that was already replaced is detached without touching
        // the current state.
        popup.FormClosed -= OnPopupFormClosed;
        if (!ReferenceEquals(_activePopup, popup)) return;

        _activePopup = null;
        var lifetime = _pendingLifetime;
        _pendingLifetime = null;
        // Disposing the pending lifetime lets a request still waiting on binding finish when its
        // popup closes early.
        lifetime?.Dispose();
    }

    public void Dispose()
    {
        if (_isDisposed) return;
        // Set before any cleanup so that handlers running during Close see the coordinator as
        // disposed.
        _isDisposed = true;

        _pendingLifetime?.Dispose();
        _pendingLifetime = null;

        var popup = _activePopup;
        if (popup is not null && !popup.IsDisposed)
        {
            _activePopup.FormClosed -= OnPopupFormClosed;
            _activePopup.Close();
            _activePopup.Dispose();
            _activePopup = null;
        }
    }
}
