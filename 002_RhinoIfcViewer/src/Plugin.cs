using System.Runtime.InteropServices;
using Rhino.PlugIns;
using Rhino.UI;

// The plug-in id that the installer registers (PluginRegistrationReader).
[assembly: Guid("5f99a061-1094-4edf-a28a-c88b4c0d3391")]

namespace RhinoIfcViewer;

/// <summary>
/// The plug-in: its load registers the BrasaVan panel, and the panel asks it for its content.
/// </summary>
public sealed class Plugin : PlugIn
{
    public Plugin() => Instance = this;

    public static Plugin Instance { get; private set; } = null!;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Panels.RegisterPanel(this, typeof(ViewerPanel), "BrasaVan", SystemIcons.Application);
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// Throws when the panel cannot be shown; the command reports that.
    /// </summary>
    public void OpenViewer()
    {
        if (!Panels.OpenPanel(ViewerPanel.PanelId))
            throw new InvalidOperationException("The BrasaVan panel is not registered.");
    }

    /// <summary>
    /// Throws when the content cannot be created; the panel then shows its Retry view.
    /// </summary>
    public Control CreatePanelContent() => new PlatformPanelContent(new Uri(BrasaVanConfig.PlatformUrl));
}
