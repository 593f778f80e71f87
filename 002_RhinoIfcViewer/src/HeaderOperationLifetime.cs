namespace RhinoIfcViewer;

/// <summary>
/// Cancellation lifetime for one outstanding Header export attempt. Cancellation is
/// started at most once; completion waits for any pending cancellation to settle
/// before the token source is disposed, and completion happens exactly once.
/// </summary>
sealed class HeaderOperationLifetime {
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private Task? _cancellationTask;
    private Task? _completionTask;
    private bool _isCompleting;

    internal HeaderOperationLifetime() {
        Token = _cts.Token;
    }

    internal CancellationToken Token { get; }

    /// <summary>
    /// Idempotently cancels and resolves only after the linked token's callback
    /// registrations finish.
    /// </summary>
    internal Task RequestCancellationAsync() {
        TaskCompletionSource<bool> tcs;
        lock (_gate) {
            // Once completion has begun, no new cancellation starts, because the token source is
            // about to be disposed. A cancellation already in flight is still returned.
            if (_isCompleting) return _cancellationTask ?? Task.CompletedTask;
            if (_cancellationTask is not null) return _cancellationTask;

            // Continuations run asynchronously, so awaiting callers never resume on the thread
            // that sets the result.
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _cancellationTask = tcs.Task;
        }
        // Cancellation runs outside the lock, so token callbacks never run while _gate is held.
        _ = InitiateCancellationAsync(tcs);
        return tcs.Task;
    }

    private async Task InitiateCancellationAsync(TaskCompletionSource<bool> completion) {
        try {
            await TaskCompatibility.CancelAsync(_cts).ConfigureAwait(false);
            completion.TrySetResult(true);
        } catch (Exception) {
            // Generic failure; the original exception is not passed on, since its
            // message may carry a local path.
            completion.TrySetException(new InvalidOperationException("Cancellation callback failed."));
        }
    }

    /// <summary>
    /// Marks the operation as completing, waits for any pending cancellation and then
    /// disposes the token source. Repeated calls return the same completion.
    /// </summary>
    internal Task CompleteAsync() {
        Task? pendingCancellation;
        TaskCompletionSource<bool> tcs;
        lock (_gate) {
            if (_completionTask is not null) return _completionTask;
            _isCompleting = true;
            // This is read under the same lock that sets _isCompleting. Any cancellation that
            // started before this point is awaited before disposal, and none can start afterwards.
            pendingCancellation = _cancellationTask;
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _completionTask = tcs.Task;
        }
        _ = SettleAndDisposeAsync(pendingCancellation, tcs);
        return tcs.Task;
    }

    private async Task SettleAndDisposeAsync(Task? cancellationToAwait, TaskCompletionSource<bool> tcs) {
        try {
            if (cancellationToAwait is not null) {
                try {
                    // A failed cancellation is ignored here, so disposal and completion still
                    // happen.
                    await cancellationToAwait.ConfigureAwait(false);
                } catch (Exception) {
                }
            }
        } finally {
            // This sits in finally, so the source is disposed and the completion resolved on every
            // path.
            _cts.Dispose();
            tcs.TrySetResult(true);
        }
    }
}
