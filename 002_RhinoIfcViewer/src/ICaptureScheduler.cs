/*
 * Declares one cancellable asynchronous yield that a capture step can await.
 */
namespace RhinoIfcViewer;

internal interface ICaptureScheduler
{
    Task YieldAsync(CancellationToken token);
}
