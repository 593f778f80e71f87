/*
 * Wraps a deferral-completion action so that it runs at most once, whether it is reached through
 * Complete or through Dispose.
 */
using System;
using System.Threading;

namespace RhinoIfcViewer
{
    internal sealed class PopupRequestLifetime : IDisposable
    {
        private readonly Action _completeDeferral;
        private int _finished;

        internal PopupRequestLifetime(Action completeDeferral)
        {
            if (completeDeferral == null)
            {
                throw new ArgumentNullException(nameof(completeDeferral));
            }
            _completeDeferral = completeDeferral;
        }

        internal bool CanBind
        {
            get
            {
                // Becomes false as soon as Complete has started, even if the action then throws.
                return Volatile.Read(ref _finished) == 0;
            }
        }

        internal void Complete()
        {
            // Exchange lets only the first of several callers, possibly concurrent ones, run the
            // action.
            if (Interlocked.Exchange(ref _finished, 1) == 0)
            {
                _completeDeferral();
            }
        }

        public void Dispose()
        {
            Complete();
        }
    }
}
