using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

namespace Plugin.Tests;

/// <summary>
/// Import IFC and Upload &amp; Open as a user runs them: the panel's buttons, the page's messages
/// through the web view, and the platform stand-in serving HTTPS on this machine.
/// </summary>
public sealed partial class ImportTests : IClassFixture<ImportTests.Platform>, IDisposable
{
    private const string Token = "import-tests";
    internal static readonly string PlatformUrl = $"https://127.0.0.1:{FreePort()}/";
    private readonly Platform _platform;
    private Form _window = null!;
    private readonly StringWriter _console = new();
    private readonly TextWriter _output = Console.Out;
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private RhinoDoc _document = null!;
    private Control _panel = null!;
    private string _channel = string.Empty;

    /// <summary>The plug-in's uploader takes the platform's address when the plug-in loads, which each test class does before it changes the setting.</summary>
    [ModuleInitializer]
    internal static void PointThePlugInAtThePlatform() => Environment.SetEnvironmentVariable("BRASAVAN_PLATFORM_URL", PlatformUrl);

    public ImportTests(Platform platform)
    {
        _platform = platform;
        Environment.SetEnvironmentVariable("BRASAVAN_PLATFORM_URL", PlatformUrl);
        Environment.SetEnvironmentVariable("BRASAVAN_IFC_INGEST_TOKEN", Token);
        Console.SetOut(TextWriter.Synchronized(_console));
        _ = PluginStartTests.Loaded.Value;
    }

    /// <summary>
    /// A document with a box wall and a mesh, and the panel open on the platform's home page. Each
    /// test calls it first, so that the window's messages run on the test's own thread.
    /// </summary>
    private void Open(int linkSeconds = 600, Action? model = null)
    {
        _platform.Start(linkSeconds);
        _window = new Form();
        _window.Controls.Add(Panels.Area);
        _window.Show();
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        RhinoApp.MainWindow = _window;
        _document = new RhinoDoc();
        _document.Layers.Add(new Layer());
        if (model is not null) model();
        else AddWallAndRoof();
        Assert.Equal(Result.Success, Command.Find("optIfcViewer")!.Run(_document));
        _panel = Panels.Area.SelectedTab!.Controls[0];
        Until(() => View.CoreWebView2?.DocumentTitle == "BrasaVan platform", "the platform's home page");
    }

    private void AddWallAndRoof()
    {
        _document.Objects.Add(Brep.CreateFromBox(new Box(Plane.WorldXY, new Interval(0, 4), new Interval(0, 0.2), new Interval(0, 3)))!,
            new ObjectAttributes { Name = "Wall" });
        var roof = new Mesh();
        foreach (var (x, y) in new[] { (0, 0), (4, 0), (4, 3), (0, 3) }) roof.Vertices.Add(x, y, 3);
        roof.Faces.AddFace(0, 1, 2, 3);
        _document.Objects.Add(roof, new ObjectAttributes { Name = "Roof" });
    }

    [Fact]
    public void ImportIfcStreamsTheExportToThePage()
    {
        Open();
        string path = ImportAndDeliver(out byte[] streamed, out string digest);

        Assert.Equal(File.ReadAllBytes(path), streamed);
        Assert.Equal(Sha256(streamed), digest);
        Assert.StartsWith("ISO-10303-21;", File.ReadAllText(path));
        Assert.Contains("(2 objects exported)", _console.ToString());
        Assert.Equal("Refresh", Action.Text);
    }

    [Fact]
    public void UploadAndOpenOpensTheUploadInTheWebView()
    {
        Open();
        string path = ImportAndDeliver(out _, out _);

        Upload.PerformClick();
        Until(() => Status == "Uploaded and opened in the BrasaVan panel.", "the upload");
        Assert.StartsWith(PlatformUrl + "?ifcUploadId=", View.CoreWebView2!.Source);
        Assert.Equal("BrasaVan platform: " + Path.GetFileName(path), View.CoreWebView2.DocumentTitle);
    }

    [Fact]
    public void AnEditAfterTheExportMarksItChanged()
    {
        Open();
        ImportAndDeliver(out _, out _);

        var wall = _document.Objects.First(obj => obj.Attributes.Name == "Wall");
        _document.Objects.Transform(wall.Id, Transform.Translation(new Vector3d(1, 0, 0)), true);
        Until(() => Status == "Model changed since export. Use Refresh.", "the change");
        Assert.Equal("Refresh", Action.Text);
        Assert.False(Upload.Enabled);
    }

    /// <summary>The panel's page bridge ends while the delivery waits for the page: the status says the file was not taken.</summary>
    [Fact]
    public void ADeliveryEndedWhileItWaitsIsShownAsNotTaken()
    {
        Open();
        Action.PerformClick();
        Until(() => Status.StartsWith("Opening the exported IFC"), "the delivery");
        var content = _panel.Controls[0];
        ((IDisposable)content.GetType().GetProperty("Bridge", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(content)!).Dispose();
        Until(() => Status == "The BrasaVan panel did not take the IFC file. Use Refresh to send it again.", "the failed delivery");
    }

    [Theory]
    [InlineData(false, "No active Rhino document.")]
    [InlineData(true, "Nothing to export.")]
    public void ImportIfcNeedsAnActiveDocumentWithObjects(bool emptyDocument, string status)
    {
        Open();
        _document.Close();
        var other = emptyDocument ? new RhinoDoc() : null;
        Action.PerformClick();
        Until(() => Status == status, status);
        other?.Close();
    }

    /// <summary>The upload's link lives one second in the second case, and is shown after 1.5 s.</summary>
    [Theory]
    [InlineData("wrong-token", 600, "Authorization failed")]
    [InlineData(Token, 1, "Returned link expired before display")]
    public void UploadFailuresAreShown(string token, int linkSeconds, string status)
    {
        Open(linkSeconds);
        ImportAndDeliver(out _, out _);
        Environment.SetEnvironmentVariable("BRASAVAN_IFC_INGEST_TOKEN", token);

        Upload.PerformClick();
        Thread.Sleep(1500);
        Until(() => Status == status, status);
        Assert.Equal(PlatformUrl, View.CoreWebView2!.Source);
    }

    public void Dispose()
    {
        foreach (var page in Panels.Area.TabPages.Cast<TabPage>().ToArray()) page.Controls[0].Dispose();
        _window?.Controls.Remove(Panels.Area);
        _window?.Dispose();
        RhinoApp.MainWindow = null;
        SynchronizationContext.SetSynchronizationContext(_context);
        foreach (var document in RhinoDoc.OpenDocuments()) document.Close();
        Console.SetOut(_output);
        Environment.SetEnvironmentVariable("BRASAVAN_IFC_INGEST_TOKEN", null);
    }

    /// <summary>
    /// Import IFC runs, the page says hello and source-ready and takes the file chunk by chunk until
    /// it is open in the panel. Returns the exported file's path.
    /// </summary>
    private string ImportAndDeliver(out byte[] streamed, out string digest)
    {
        Action.PerformClick();
        View.CoreWebView2!.ReceiveFromPage("""{"version":1,"kind":"hello"}""");
        _channel = Posted("hello").GetProperty("channel").GetString()!;
        Page("source-ready", new());
        var begin = Posted("source-begin");
        string transfer = begin.GetProperty("transferId").GetString()!;
        digest = begin.GetProperty("sourceDigest").GetString()!;
        var data = new List<byte>();
        for (int index = 0; index < begin.GetProperty("chunkCount").GetInt32(); index++)
        {
            data.AddRange(Convert.FromBase64String(Posted("source-chunk", index).GetProperty("data").GetString()!));
            Page("source-ack", new() { ["transferId"] = transfer, ["index"] = index });
        }
        Posted("source-end");
        Page("source-accepted", new()
        {
            ["transferId"] = transfer, ["exportId"] = begin.GetProperty("exportId").GetString(), ["sourceDigest"] = digest, ["sourceGeneration"] = 1
        });
        Until(() => Status == "Opened in the BrasaVan panel.", "the page to open the export");
        streamed = data.ToArray();
        return Regex.Match(_console.ToString(), @"Saved to (.+\.ifc) \(").Groups[1].Value;
    }

    private void Page(string kind, Dictionary<string, object?> fields)
    {
        fields["version"] = 1;
        fields["kind"] = kind;
        fields["channel"] = _channel;
        fields["generation"] = 1;
        View.CoreWebView2!.ReceiveFromPage(JsonSerializer.Serialize(fields));
    }

    /// <summary>The message of that kind (and chunk index) that the plug-in posted to the page, once posted.</summary>
    private JsonElement Posted(string kind, int index = -1) =>
        Posted(message => message.GetProperty("kind").GetString() == kind && (index < 0 || message.GetProperty("index").GetInt32() == index), kind);

    /// <summary>The last message that the plug-in posted to the page and that matches, once posted.</summary>
    private JsonElement Posted(Func<JsonElement, bool> match, string what)
    {
        JsonElement? found = null;
        Until(() => (found = _console.ToString().Split('\n').Where(line => line.StartsWith("web view -> page: "))
            .Select(line => JsonDocument.Parse(line.Substring(18)).RootElement)
            .LastOrDefault(match) is { ValueKind: JsonValueKind.Object } m ? m : null) is not null, what);
        return found!.Value;
    }

    private WebView2 View => Descendants(_panel).OfType<WebView2>().Single();
    private Button Action => Descendants(_panel).OfType<Button>().Single(button => button.GetType().Name == "HeaderActionButton");
    private Button Upload => Descendants(_panel).OfType<Button>().Single(button => button.Text == "Upload & Open");
    private string Status => Descendants(_panel).OfType<Label>().Single(label => label.Parent == Action.Parent).Text;

    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child))).ToArray();

    /// <summary>
    /// Runs the window's messages until the condition holds. Mono's DoEvents runs a call queued with
    /// BeginInvoke only once another message follows it, so each turn queues an empty one.
    /// </summary>
    private static void Until(Func<bool> condition, string what)
    {
        var waited = Stopwatch.StartNew();
        while (!condition())
        {
            if (waited.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException("Waited for " + what);
            if (RhinoApp.MainWindow is { IsHandleCreated: true } window) window.BeginInvoke(new Action(() => { }));
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    private static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    private static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The platform stand-in (stubs/Platform) on the plug-in's address while this class's tests run.</summary>
    public sealed class Platform : IDisposable
    {
        private Process? _process;
        private int _linkSeconds;

        /// <summary>Its upload links live that many seconds.</summary>
        internal void Start(int linkSeconds)
        {
            if (_process is { HasExited: false } && _linkSeconds == linkSeconds) return;
            Dispose();
            string dll = typeof(ImportTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Platform").Value!;
            int port = new Uri(PlatformUrl).Port;
            _process = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{dll}\" --port {port} --token {Token} --expires {linkSeconds} --storage \"{Path.Combine(Path.GetTempPath(), "brasavan-import-tests")}\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            _linkSeconds = linkSeconds;
            Until(() =>
            {
                try { using var client = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { return false; }
            }, "the platform stand-in");
        }

        public void Dispose()
        {
            if (_process is not { HasExited: false }) return;
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
