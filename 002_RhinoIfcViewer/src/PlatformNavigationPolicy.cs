/*
 * Decides which addresses the embedded browser may load and which popups it may open, by comparing
 * scheme, host and port against a fixed list of HTTPS origins. The constructor checks every listed
 * origin and throws on the first bad one. Later checks answer false for anything that cannot be
 * parsed. Popup requests also need a user gesture and an allowed opener.
 */
using System;
using System.Collections.Generic;

namespace RhinoIfcViewer
{
    internal sealed class PlatformNavigationPolicy
    {
        /// <summary>
        /// Empty when no origins are given, and then every navigation is refused.
        /// </summary>
        private readonly List<TrustedOrigin> _trustedOrigins;

        internal PlatformNavigationPolicy(IEnumerable<Uri> trustedOrigins)
        {
            if (trustedOrigins == null)
            {
                throw new ArgumentNullException(nameof(trustedOrigins));
            }

            _trustedOrigins = new List<TrustedOrigin>();
            foreach (Uri origin in trustedOrigins)
            {
                if (origin == null)
                {
                    throw new ArgumentNullException(nameof(origin));
                }
                if (!origin.IsAbsoluteUri)
                {
                    throw new ArgumentException($"Trusted origin must be an absolute URI: '{origin}'.", nameof(trustedOrigins));
                }
                if (!string.Equals(origin.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException($"Trusted origin must use the HTTPS scheme: '{origin}'.", nameof(trustedOrigins));
                }
                if (!string.IsNullOrEmpty(origin.UserInfo))
                {
                    throw new ArgumentException($"Trusted origin must not contain user information: '{origin}'.", nameof(trustedOrigins));
                }
                if (origin.AbsolutePath != "/" && !string.IsNullOrEmpty(origin.AbsolutePath))
                {
                    throw new ArgumentException($"Trusted origin must not contain an arbitrary path: '{origin}'.", nameof(trustedOrigins));
                }
                if (!string.IsNullOrEmpty(origin.Query))
                {
                    throw new ArgumentException($"Trusted origin must not contain a query string: '{origin}'.", nameof(trustedOrigins));
                }
                if (!string.IsNullOrEmpty(origin.Fragment))
                {
                    throw new ArgumentException($"Trusted origin must not contain a fragment: '{origin}'.", nameof(trustedOrigins));
                }
                _trustedOrigins.Add(new TrustedOrigin(origin.Scheme, origin.IdnHost, origin.Port));
            }
        }

        internal bool IsAllowedNavigation(string address)
        {
            if (string.IsNullOrWhiteSpace(address)
                || !Uri.TryCreate(address, UriKind.Absolute, out Uri target)
                || target == null)
            {
                return false;
            }
            if (!string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(target.UserInfo))
            {
                return false;
            }

            foreach (TrustedOrigin trusted in _trustedOrigins)
            {
                if (string.Equals(target.Scheme, trusted.Scheme, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(target.IdnHost, trusted.IdnHost, StringComparison.OrdinalIgnoreCase)
                    && target.Port == trusted.Port)
                {
                    return true;
                }
            }
            return false;
        }

        internal bool IsAllowedPopupRequest(string address, string openerAddress, bool isUserInitiated)
        {
            if (!isUserInitiated)
            {
                return false;
            }
            if (!IsAllowedNavigation(openerAddress))
            {
                return false;
            }
            // A blank popup is allowed only once the user-initiated and opener checks above have
            // passed.
            if (string.Equals(address, "about:blank", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return IsAllowedNavigation(address);
        }

        /// <summary>
        /// Reduces an address to its host for logs, or returns "unknown" when it cannot be parsed
        /// as an absolute URI.
        /// </summary>
        internal static string GetSafeHostDiagnostic(string address)
        {
            if (!string.IsNullOrWhiteSpace(address)
                && Uri.TryCreate(address, UriKind.Absolute, out Uri target)
                && target != null)
            {
                return target.IdnHost;
            }
            return "unknown";
        }

        /// <summary>
        /// IsAllowedNavigation compares these values field by field, with scheme and host compared
        /// without regard to case.
        /// </summary>
        private readonly record struct TrustedOrigin(
            string Scheme,
            string IdnHost,
            int Port);
    }
}
