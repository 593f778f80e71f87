/*
 * Names the lifecycle states of a browser, from not started through ready or failed to disposed.
 */
namespace RhinoIfcViewer;

internal enum BrowserState
{
    NotStarted,
    Initializing,
    Loading,
    Ready,
    Failed,
    Disposed
}
