using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Xunit;
using static Plugin.Tests.PluginStartTests;

// The tests share the host's panel area and the platform setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests;

/// <summary>
/// The panel's web view as optIfcViewer opens it. The platform address is a local listener that holds
/// each connection until the test closes it, which ends that page's load.
/// </summary>
public sealed class PanelContentBrowserTests : IDisposable
{
    private readonly TcpListener _platform = new(IPAddress.Loopback, 0);
    private readonly List<TcpClient> _connections = [];
    private readonly Form _window = new();
    private readonly RhinoDoc _document = new();
    private readonly string _address;
    private TaskCompletionSource<bool> _slowLoadDelay = new();

    public PanelContentBrowserTests()
    {
        _platform.Start();
        _address = $"https://127.0.0.1:{((IPEndPoint)_platform.LocalEndpoint).Port}/";
        Task.Run(async () =>
        {
            while (true)
            {
                var connection = await _platform.AcceptTcpClientAsync();
                lock (_connections) _connections.Add(connection);
            }
        });
        Environment.SetEnvironmentVariable("BRASAVAN_PLATFORM_URL", _address);
        Loaded.Value.GetType().Assembly.GetType("RhinoIfcViewer.PlatformPanelContent")!
            .GetField("SlowLoadDelay", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, new Func<TimeSpan, CancellationToken, Task>((_, _) => _slowLoadDelay.Task));
        _window.Controls.Add(Panels.Area);
        _window.Show();
        Command.Find("optIfcViewer")!.Run(_document);
    }

    [Fact]
    public void UntrustedNavigationIsCancelledAndTrustedOneLoads()
    {
        var core = View(OpenPanel()).CoreWebView2!;
        core.Navigate("https://elsewhere.example/");
        Assert.Equal(_address, core.Source);

        core.Navigate(_address + "model");
        Assert.Equal(_address + "model", core.Source);
        Connection(1).Close();
        WaitFor(() => core.DocumentTitle.Length > 0);
    }

    [Fact]
    public void SecondSignInPopupWhileOneIsOpenIsRefusedAndThePageClosesIt()
    {
        var core = View(OpenPanel()).CoreWebView2!;
        core.RequestNewWindow(_address + "sign-in", true);
        core.RequestNewWindow(_address + "other-sign-in", true);

        var popup = Assert.Single(Popups());
        Assert.Equal(_address + "sign-in", View(popup).CoreWebView2!.Source);
        View(popup).CoreWebView2!.RequestClose();
        Assert.Empty(Popups());
    }

    [Fact]
    public void SlowLoadNoticeAppearsAfterItsDelayAndNotAfterACompletedLoad()
    {
        var panel = OpenPanel();
        Connection(0);
        Pump(TimeSpan.FromMilliseconds(100));
        Assert.Null(Notice(panel));
        _slowLoadDelay.SetResult(true);
        WaitFor(() => Notice(panel) is not null);

        _slowLoadDelay = new();
        View(panel).CoreWebView2!.Navigate(_address);
        Connection(1).Close();
        WaitFor(() => Notice(panel) is null);
        _slowLoadDelay.SetResult(true);
        Pump(TimeSpan.FromMilliseconds(300));
        Assert.Null(Notice(panel));
    }

    [Fact]
    public void StaleCompletionOfAFailedBrowserChangesNothing()
    {
        var panel = OpenPanel();
        Connection(0);
        var failed = View(panel).CoreWebView2!;
        failed.FailProcess();
        Descendants(panel).OfType<Button>().Single(button => button is { Text: "Try again", Visible: true }).PerformClick();
        Connection(1);

        // The failed browser's load ends now: the new browser is still loading, so its notice comes.
        Connection(0).Close();
        WaitFor(() => failed.DocumentTitle.Length > 0);
        Pump(TimeSpan.FromMilliseconds(50));
        _slowLoadDelay.SetResult(true);
        WaitFor(() => Notice(panel) is not null);
    }

    [Fact]
    public void ExpandMovesTheViewToItsWindowAndClosingReturnsIt()
    {
        var panel = OpenPanel();
        var view = View(panel);
        Descendants(panel).OfType<Button>().Single(button => button.Text == "Expand").PerformClick();
        var window = view.FindForm();
        Assert.NotSame(_window, window);
        Assert.Empty(Descendants(panel).OfType<WebView2>());

        window.Close();
        Assert.Same(view, View(panel));
        Assert.Contains(Descendants(panel), control => control is Button { Text: "Expand" });
    }

    public void Dispose()
    {
        foreach (var page in Panels.Area.TabPages.Cast<TabPage>().ToArray()) page.Controls[0].Dispose();
        _window.Controls.Remove(Panels.Area);
        _window.Dispose();
        _document.Close();
        _platform.Stop();
        lock (_connections) _connections.ForEach(connection => connection.Close());
        Environment.SetEnvironmentVariable("BRASAVAN_PLATFORM_URL", null);
    }

    /// <summary>The platform's connections in the order they came, waiting for the one asked for.</summary>
    private TcpClient Connection(int index)
    {
        WaitFor(() => { lock (_connections) return _connections.Count > index; });
        lock (_connections) return _connections[index];
    }

    private static WebView2 View(Control root) => Assert.Single(Descendants(root).OfType<WebView2>());

    private static IEnumerable<Form> Popups() => Application.OpenForms.Cast<Form>().Where(form => form.Text.Contains("Sign In")).ToArray();

    private static Label? Notice(Control panel) =>
        Descendants(panel).OfType<Label>().SingleOrDefault(label => label.Visible && label.Text.Contains("slow to load"));

    private static void WaitFor(Func<bool> condition)
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); !condition() && DateTime.UtcNow < until;) Pump(TimeSpan.FromMilliseconds(10));
        Assert.True(condition());
    }

    private static void Pump(TimeSpan time)
    {
        for (var until = DateTime.UtcNow + time; DateTime.UtcNow < until; Thread.Sleep(5)) Application.DoEvents();
    }
}
