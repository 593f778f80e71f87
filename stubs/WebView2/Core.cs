// Stand-in for the Edge WebView2 browser control: written from this project's callers.
using System.Net.Http;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    /// <summary>
    /// Both arguments do little here: the browser folder is ignored and no runtime is looked for,
    /// so this stub never fails, whereas the real call fails when the WebView2 runtime is not
    /// installed.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        if (userDataFolder is not null) Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public sealed class CoreWebView2Settings
{
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId) : EventArgs
{
    public string Uri { get; } = uri;
    public ulong NavigationId { get; } = navigationId;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess) : EventArgs
{
    public ulong NavigationId { get; } = navigationId;
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2SourceChangedEventArgs(bool isNewDocument) : EventArgs
{
    public bool IsNewDocument { get; } = isNewDocument;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = json;
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

public sealed class CoreWebView2Deferral
{
    private Action? _completed;
    internal CoreWebView2Deferral(Action completed) => _completed = completed;

    public void Complete()
    {
        var completed = Interlocked.Exchange(ref _completed, null) ?? throw new InvalidOperationException("The deferral is already complete.");
        completed();
    }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri, bool isUserInitiated) : EventArgs
{
    internal Action? Resume;

    public string Uri { get; } = uri;
    public bool IsUserInitiated { get; } = isUserInitiated;
    public bool Handled { get; set; }
    /// <summary>The web view that shows the requested page.</summary>
    public CoreWebView2? NewWindow { get; set; }
    internal CoreWebView2Deferral? Deferral { get; private set; }

    public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral(() => Resume?.Invoke());
}

/// <summary>A browser that fetches each address over HTTP(S) and shows its address and title.</summary>
public sealed class CoreWebView2
{
    private static readonly HttpClient s_http = new();
    private ulong _lastNavigation;


    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<object>? WindowCloseRequested;

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";
    public string DocumentTitle { get; private set; } = string.Empty;
    internal Action? Changed;
    internal Action<Action> Dispatch = action => action();

    public void Navigate(string uri)
    {
        ulong id = ++_lastNavigation;
        var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, false));
            return;
        }
        bool newDocument = !string.Equals(Source, uri, StringComparison.Ordinal);
        Source = uri;
        DocumentTitle = string.Empty;
        SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs(newDocument));
        Changed?.Invoke();
        _ = LoadAsync(uri, id);
    }

    /// <summary>
    /// The message is only written to the console; the real control delivers it to the page as a
    /// message event on window.chrome.webview.
    /// </summary>
    public void PostWebMessageAsJson(string webMessageAsJson) => Console.WriteLine($"web view -> page: {webMessageAsJson}");

    /// <summary>Host side: the page posts a message (JSON text) to the plug-in.</summary>
    public void ReceiveFromPage(string json)
    {
        if (Settings.IsWebMessageEnabled) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
    }

    /// <summary>Host side: the page asks for a new window; an unhandled request is refused.</summary>
    public void RequestNewWindow(string uri, bool isUserInitiated)
    {
        var args = new CoreWebView2NewWindowRequestedEventArgs(uri, isUserInitiated);
        args.Resume = () => args.NewWindow?.Navigate(uri);
        NewWindowRequested?.Invoke(this, args);
        if (args.Deferral is null) args.Resume();
        // A request that no handler takes is only reported here; the real control then opens the
        // page in a new popup window.
        if (!args.Handled && args.NewWindow is null) Console.WriteLine($"web view: new window to {uri} refused");
    }

    /// <summary>Host side: the browser process fails.</summary>
    public void FailProcess() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs());

    /// <summary>Host side: the page asks to close its window (window.close()).</summary>
    public void RequestClose() => WindowCloseRequested?.Invoke(this, EventArgs.Empty);

    private async Task LoadAsync(string uri, ulong id)
    {
        bool success = true;
        string title = string.Empty;
        if (!uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var response = await s_http.GetAsync(uri);
                string page = await response.Content.ReadAsStringAsync();
                success = response.IsSuccessStatusCode;
                // The page is fetched as plain text and only its title is read with a pattern: no
                // script runs and nothing is rendered, unlike the real browser.
                title = Regex.Match(page, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                success = false;
                title = exception.GetBaseException().Message;
            }
        }
        // Events come on the control's thread, as the browser raises them.
        Dispatch(() =>
        {
            if (id != _lastNavigation) return;
            DocumentTitle = title;
            Changed?.Invoke();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(id, success));
        });
    }
}
