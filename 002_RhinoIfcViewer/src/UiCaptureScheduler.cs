/*
 * Implements the yield by queueing a callback through the supplied delegate and completing a task
 * when that callback runs, so awaiting it waits until the queue reaches it.
 */
namespace RhinoIfcViewer;

internal sealed class UiCaptureScheduler : ICaptureScheduler
{
    private readonly Action<Action> _queueCallback;

    internal UiCaptureScheduler(Action<Action> queueCallback) => _queueCallback = queueCallback ?? throw new ArgumentNullException(nameof(queueCallback));

    public Task YieldAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var completion = new TaskCompletionSource<bool>();
        try
        {
            _queueCallback(() => completion.TrySetResult(true));
        }
        catch (Exception ex)
        {
            // A throwing queue delegate is returned as a faulted task rather than thrown.
            return Task.FromException(ex);
        }

        // Cancellation ends only the wait; the queued callback still runs later and its
        // TrySetResult then does nothing.
        return completion.Task.WaitAsync(token);
    }
}
