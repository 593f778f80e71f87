/*
 * Names the ways the panel can be presented: as a panel, expanded, or disposed.
 */
namespace RhinoIfcViewer;

internal enum PanelPresentationMode
{
    Panel,
    Expanded,
    Disposed
}
