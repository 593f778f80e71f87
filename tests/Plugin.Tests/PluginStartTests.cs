/*
 * Loads the built plug-in the way the host does and checks what optIfcViewer puts in the panel
 * area. Loaded wraps the load in a Lazy shared across test classes, so the plug-in loads once per
 * run, whichever class touches it first. Each test hosts the shared panel area in a new form, sets
 * the platform address, runs the command and inspects the selected tab. OpenPanel and Descendants
 * serve the other test classes too.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace Plugin.Tests;

/// <summary>
/// The plug-in's start as the host does it: load the .rhp, run optIfcViewer, see the panel.
/// </summary>
public sealed class PluginStartTests : IDisposable
{
    private const string Platform = "https://127.0.0.1:9/";
    /// <summary>
    /// The plug-in's path comes from the test assembly's metadata entry named PlugIn.
    /// </summary>
    internal static readonly Lazy<PlugIn> Loaded = new(() => PlugIn.Load(
        typeof(PluginStartTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "PlugIn").Value!));
    private readonly Form _window = new();
    private readonly RhinoDoc _document;

    public PluginStartTests()
    {
        _ = Loaded.Value;
        _window.Controls.Add(Panels.Area);
        _window.Show();
        _document = new RhinoDoc();
        Environment.SetEnvironmentVariable("BRASAVAN_PLATFORM_URL", Platform);
    }

    [Fact]
    public void OptIfcViewerOpensThePanelWithThePlatformViewAndHeader()
    {
        Assert.Equal(Result.Success, Command.Find("optIfcViewer")!.Run(_document));

        var panel = OpenPanel();
        Assert.Equal("BrasaVan", Panels.Area.SelectedTab!.Text);
        // Only the address given to the view is compared, so nothing needs to answer at it.
        Assert.Equal(Platform, Assert.Single(Descendants(panel).OfType<WebView2>()).Source!.AbsoluteUri);
        Assert.Contains(Descendants(panel), control => control is Button { Text: "Import IFC", Enabled: true });
        Assert.DoesNotContain(Descendants(panel), control => control.Text == "Retry");
    }

    [Fact]
    public void ContentThatCannotBeCreatedShowsRetryAndRetryCreatesIt()
    {
        // An unparsable address makes the content fail to be created, so the panel shows Retry and
        // no view.
        Environment.SetEnvironmentVariable("BRASAVAN_PLATFORM_URL", "not an address");
        Assert.Equal(Result.Success, Command.Find("optIfcViewer")!.Run(_document));

        var panel = OpenPanel();
        var retry = Descendants(panel).OfType<Button>().Single(button => button.Text == "Retry");
        Assert.Empty(Descendants(panel).OfType<WebView2>());

        // Retry reads the setting again, so the now valid address creates the view.
        Environment.SetEnvironmentVariable("BRASAVAN_PLATFORM_URL", Platform);
        retry.PerformClick();
        Assert.Single(Descendants(panel).OfType<WebView2>());
        Assert.DoesNotContain(Descendants(panel), control => control.Text == "Retry");
    }

    public void Dispose()
    {
        // The panel is closed, so the next test opens it anew; the panel area outlives the window.
        foreach (var page in Panels.Area.TabPages.Cast<TabPage>().ToArray()) page.Controls[0].Dispose();
        _window.Controls.Remove(Panels.Area);
        _window.Dispose();
        _document.Close();
        Environment.SetEnvironmentVariable("BRASAVAN_PLATFORM_URL", null);
    }

    internal static Control OpenPanel()
    {
        // The selected tab must hold exactly one control, a ViewerPanel.
        var panel = Assert.Single(Panels.Area.SelectedTab!.Controls.Cast<Control>());
        Assert.Equal("ViewerPanel", panel.GetType().Name);
        return panel;
    }

    /// <summary>
    /// Walks depth first, listing each control before its children, and copies the result into an
    /// array.
    /// </summary>
    internal static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child))).ToArray();
}
