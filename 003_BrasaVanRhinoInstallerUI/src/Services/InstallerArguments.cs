/*
 * Parses a command line of space- or tab-separated key=value tokens into the requested host majors
 * and a licence-accepted flag. Only AcceptLicense=1 and RhinoVersions with a comma-separated list
 * of single digits 6–9 are accepted. Any other token, a repeated key, or input over 512 characters
 * throws InvalidArguments, and a null command line is treated as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Rhino.Installer.UI.Services
{
    /// <summary>Defensive allowlist parser for interactive entry settings.</summary>
    internal sealed class InstallerArguments
    {
        /// <summary>
        /// Stays null when RhinoVersions is not given; otherwise the majors keep the order in which
        /// they were written.
        /// </summary>
        public IReadOnlyList<int>? Majors { get; private set; }
        public bool LicenseAccepted { get; private set; }

        public static InstallerArguments Parse(string commandLine)
        {
            InstallerArguments result = new InstallerArguments();
            if (commandLine == null)
            {
                commandLine = string.Empty;
            }
            if (commandLine.Length > 512)
            {
                throw new InstallerFailure(InstallerDiagnostic.InvalidArguments);
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string item in commandLine.Split(
                new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = item.Split('=');
                // Each key may appear only once, and a token such as "a=b=c" splits into three
                // parts and is rejected.
                if (pair.Length != 2 || !seen.Add(pair[0]))
                {
                    throw new InstallerFailure(InstallerDiagnostic.InvalidArguments);
                }
                // AcceptLicense with any value other than 1 falls through to the key check below
                // and is rejected.
                if (pair[0] == "AcceptLicense" && pair[1] == "1")
                {
                    result.LicenseAccepted = true;
                    continue;
                }
                if (pair[0] != "RhinoVersions")
                {
                    throw new InstallerFailure(InstallerDiagnostic.InvalidArguments);
                }
                string[] parts = pair[1].Split(',');
                // Example: "RhinoVersions=7,8" gives [7, 8], while "7,7", "10" or a trailing comma
                // such as "7," fail, because an empty or two-character item is not a single digit
                // 6–9.
                if (parts.Length == 0 || parts.Any(v => v.Length != 1 || v[0] < '6' || v[0] > '9') ||
                    parts.Distinct().Count() != parts.Length)
                {
                    throw new InstallerFailure(InstallerDiagnostic.InvalidArguments);
                }
                result.Majors = Array.AsReadOnly(parts.Select(v => v[0] - '0').ToArray());
            }
            return result;
        }
    }
}
