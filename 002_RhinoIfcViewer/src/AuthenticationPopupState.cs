/*
 * Keeps the status text for a sign-in popup as it is bound, navigated, loaded or fails, with a
 * bracketed code in every message. Navigation ids set the order of events: an id older than the
 * current one is ignored, and a completion counts only for the current id while a load is pending.
 * Close and any reported failure stop further navigation updates. After Close, later failures no
 * longer change the message.
 */
namespace RhinoIfcViewer
{
    internal sealed class AuthenticationPopupState
    {
        private bool _isClosed;
        private bool _isBound;
        private bool _hasNavigation;
        private bool _awaitingCompletion;
        private bool _terminalFailure;
        private ulong _navigationId;

        public AuthenticationPopupState()
        {
            Message = "Preparing sign-in browser... [AUTH-INIT]";
        }

        internal string Message { get; private set; }

        internal void MarkBound()
        {
            // Binding only moves the message on from its initial text, so a late bind cannot
            // overwrite the newer text from a navigation.
            if (_isClosed || _terminalFailure || _isBound || _hasNavigation)
            {
                return;
            }
            _isBound = true;
            Message = "Waiting for the website to open sign-in... [AUTH-WAIT]";
        }

        internal void BeginNavigation(
            ulong navigationId,
            bool allowed,
            bool isBlankBootstrap)
        {
            // Equal or newer ids are accepted: with current id 5, a call with 4 is dropped and 5
            // or 6 replaces it. A blocked navigation is not terminal, so a later allowed one still
            // goes ahead.
            if (_isClosed || _terminalFailure || (_hasNavigation && navigationId < _navigationId))
            {
                return;
            }
            _hasNavigation = true;
            _navigationId = navigationId;
            // A blocked navigation leaves nothing to complete, so CompleteNavigation returns false
            // for it.
            _awaitingCompletion = allowed;
            Message = allowed
                ? "Loading sign-in page... [AUTH-NAV]"
                : isBlankBootstrap
                    ? "Sign-in bootstrap was blocked. Close this window and report this code. [AUTH-BOOTSTRAP-BLOCKED]"
                    : "Sign-in navigation was blocked. Close this window and report this code. [AUTH-NAV-BLOCKED]";
        }

        internal bool CompleteNavigation(ulong navigationId, bool success)
        {
            // True comes back at most once per accepted navigation, because the pending flag is
            // cleared below.
            if (_isClosed || _terminalFailure || !_awaitingCompletion || navigationId != _navigationId)
            {
                return false;
            }
            _awaitingCompletion = false;
            Message = success
                ? "Sign-in page loaded. Complete sign-in below. [AUTH-PAGE-LOADED]"
                : "Sign-in page could not load. Close this window and try again. [AUTH-NAV-FAILED]";
            return true;
        }

        internal void ReportInitializationFailure()
        {
            Fail("Sign-in browser could not initialize. Close this window and try again. [AUTH-INIT-FAILED]");
        }

        internal void ReportProcessFailure()
        {
            Fail("Sign-in browser reported a process failure. Close this window and try again. [AUTH-PROCESS-FAILED]");
        }

        internal void ReportEventFailure()
        {
            Fail("Sign-in could not continue. Close this window and try again. [AUTH-EVENT-FAILED]");
        }

        internal void Close()
        {
            _isClosed = true;
            _awaitingCompletion = false;
        }

        private void Fail(string message)
        {
            // A second failure still replaces the first failure's message. Nothing after Close
            // changes the text.
            if (_isClosed)
            {
                return;
            }
            _terminalFailure = true;
            _awaitingCompletion = false;
            Message = message;
        }
    }
}
