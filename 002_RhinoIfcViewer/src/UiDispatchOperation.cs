/*
 * Runs a callback on the UI through a supplied dispatch delegate and reports, as a task, whether
 * it ran and returned true. A shared claim flag lets exactly one of three paths finish the task:
 * the queued callback, token cancellation, or a dispatch exception. The callback runs only if it
 * wins that claim, the token is not cancelled and isCurrent returns true. Exceptions are logged
 * through the optional sink and turned into false.
 */
namespace RhinoIfcViewer;

internal static class UiDispatchOperation
{
    private const string DispatchFailureDiagnostic = "UI dispatch failed.";
    private const string CallbackFailureDiagnostic = "UI callback failed.";

    internal static Task<bool> DispatchAsync(
        Action<Action> dispatch,
        Func<bool> isCurrent,
        Func<bool> callback,
        CancellationToken cancellationToken,
        Action<string>? logDiagnostic = null)
    {
        if (dispatch == null)
        {
            throw new ArgumentNullException(nameof(dispatch));
        }

        if (isCurrent == null)
        {
            throw new ArgumentNullException(nameof(isCurrent));
        }

        if (callback == null)
        {
            throw new ArgumentNullException(nameof(callback));
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(false);
        }

        // RunContinuationsAsynchronously keeps awaiting code from running inline on the completing
        // thread or inside the cancellation callback.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // 0 means unclaimed, and the first CompareExchange that sets it to 1 owns the result, so a
        // late cancellation cannot overwrite a callback's true.
        var completionClaimed = 0;
        void Complete(bool result)
        {
            if (Interlocked.CompareExchange(ref completionClaimed, 1, 0) == 0)
            {
                completion.TrySetResult(result);
            }
        }

        CancellationTokenRegistration registration = cancellationToken.Register(() => Complete(false));
        try
        {
            dispatch(() =>
            {
                // Losing the claim means cancellation or a dispatch failure already finished the
                // task with false, so the callback is skipped entirely.
                if (Interlocked.CompareExchange(ref completionClaimed, 1, 0) != 0)
                {
                    return;
                }

                var result = false;
                try
                {
                    // isCurrent is not called when cancelled, and callback is not called when
                    // isCurrent returns false; an exception from either gives false.
                    result = !cancellationToken.IsCancellationRequested && isCurrent() && callback();
                }
                catch
                {
                    LogSafely(logDiagnostic, CallbackFailureDiagnostic);
                }

                completion.TrySetResult(result);
            });
        }
        catch
        {
            LogSafely(logDiagnostic, DispatchFailureDiagnostic);
            Complete(false);
        }

        return AwaitCompletionAsync(completion.Task, registration);
    }

    private static async Task<bool> AwaitCompletionAsync(Task<bool> completion, CancellationTokenRegistration registration)
    {
        try
        {
            return await completion.ConfigureAwait(false);
        }
        finally
        {
            // The cancellation registration is released whichever path finished the task.
            registration.Dispose();
        }
    }

    /// <summary>
    /// Logger exceptions are swallowed so that a failing sink cannot stop the task from completing.
    /// </summary>
    private static void LogSafely(Action<string>? logDiagnostic, string message)
    {
        try
        {
            logDiagnostic?.Invoke(message);
        }
        catch
        {
        }
    }
}
