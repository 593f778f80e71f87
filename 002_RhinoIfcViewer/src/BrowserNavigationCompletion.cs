/*
 * Ties a navigation completion to its side effects: the lifecycle must accept the completion
 * first, and only then is the caller's effect action run.
 */
using System;

namespace RhinoIfcViewer
{
    internal static class BrowserNavigationCompletion
    {
        internal static bool TryApply(
            BrowserLifecycleState lifecycle,
            long attemptId,
            ulong navigationId,
            bool success,
            Action applyAcceptedEffects)
        {
            if (lifecycle == null)
            {
                throw new ArgumentNullException(nameof(lifecycle));
            }
            if (applyAcceptedEffects == null)
            {
                throw new ArgumentNullException(nameof(applyAcceptedEffects));
            }

            if (!lifecycle.TryCompleteNavigation(attemptId, navigationId, success))
            {
                return false;
            }

            // Runs after the lifecycle lock has been released. If it throws, the state change has
            // already been made.
            applyAcceptedEffects.Invoke();
            return true;
        }
    }
}
