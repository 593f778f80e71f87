/*
 * Builds the browser profile folder path under a given local application data root, and refuses
 * blank or relative roots.
 */
using System;
using System.IO;

namespace RhinoIfcViewer
{
    internal static class BrowserProfilePath
    {
        internal static string Build(string localAppDataRoot)
        {
            if (string.IsNullOrWhiteSpace(localAppDataRoot))
            {
                throw new ArgumentException("Local application data root must not be null, empty, or whitespace.", nameof(localAppDataRoot));
            }
            // A relative root would make the folder depend on the current working directory.
            if (!Path.IsPathRooted(localAppDataRoot))
            {
                throw new ArgumentException($"Local application data root must be an absolute rooted path: '{localAppDataRoot}'.", nameof(localAppDataRoot));
            }
            // For a root R this gives R\BrasaVan\RhinoConnector\WebView2 on Windows.
            return Path.Combine(localAppDataRoot, "BrasaVan", "RhinoConnector", "WebView2");
        }
    }
}
