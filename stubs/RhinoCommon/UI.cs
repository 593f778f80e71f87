// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers.
using Rhino.PlugIns;

namespace Rhino.UI;

/// <summary>Docked panels: each open panel is a tab of <see cref="Area"/>, which the host shows in its main window.</summary>
public static class Panels
{
    private static readonly Dictionary<Guid, (Type Type, string Caption)> s_registered = [];

    public static TabControl Area { get; } = new() { Dock = DockStyle.Fill };

    public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, Icon icon) =>
        s_registered[panelType.GUID] = (panelType, caption);

    /// <summary>Shows the panel, creating it when it is not open; false for an unregistered id.</summary>
    public static bool OpenPanel(Guid panelId)
    {
        if (!s_registered.TryGetValue(panelId, out var panel)) return false;
        var page = Area.TabPages.Cast<TabPage>().FirstOrDefault(tab => tab.Tag is Guid id && id == panelId);
        if (page is null)
        {
            var control = (Control)Activator.CreateInstance(panel.Type);
            page = new TabPage(panel.Caption) { Tag = panelId };
            control.Dock = DockStyle.Fill;
            // A disposed panel is closed: the next OpenPanel creates it anew.
            control.Disposed += (_, _) => Area.TabPages.Remove(page);
            page.Controls.Add(control);
            Area.TabPages.Add(page);
        }
        Area.SelectedTab = page;
        return true;
    }
}
